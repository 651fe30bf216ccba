/*
 * Keeps one process-wide registry mapping each debug printer name to an on/off flag, and hands out
 * Printer objects named after their caller. Static members reach the single Manager through the
 * private Instance property, which builds it on first use. CreatePrinter derives a name, registers
 * it the first time it is seen with the current EnableDebugOnCreation flag, and returns a new
 * Printer. EnablePrinter, DisablePrinter and ConsoleCommand later change those flags under the
 * shared Sync lock, and PrinterEnabled reads them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics; 

namespace Janus.Debug
{
    class Manager
    {
        /// <summary>
        /// Keeps a list of the Printers and it's associated debug setting
        /// </summary>
        private Dictionary<string, bool> _allPrinters;

        /// <summary>
        /// Printer for the manager's own messages about setting changes, printer creation and
        /// enabling or disabling; it is built in the constructor under the manager's full type
        /// name.
        /// </summary>
        private Printer _debug;

        private static Manager _instance;

        /// <summary>
        /// Controls the Creating Logger message in CreatePrinter: NEVER prints none,
        /// ON_FIRST_INSTANCE prints only when a name is first registered, and EVERY_TIME prints on
        /// each call, including repeats of a known name.
        /// </summary>
        public enum DebugSubsystemMessages
        {
            NEVER,
            ON_FIRST_INSTANCE,
            EVERY_TIME
        }
        private DebugSubsystemMessages _debugSubsystemMessages = DebugSubsystemMessages.ON_FIRST_INSTANCE;

        public static DebugSubsystemMessages DebugSubMessages
        {
            get
            {
                return Instance._debugSubsystemMessages;
            }
            set
            {
                Instance._debugSubsystemMessages = value;
            }
        }

        /// <summary>
        /// Flag stored for a name when CreatePrinter first registers it; ConsoleCommand with -all
        /// sets it along with the existing flags, so later printers follow the same choice.
        /// </summary>
        private bool _enableDebugOnCreation = false;
        /// <summary>
        /// Enable Debug by default when instance is created. ie. new ctx Printer();
        /// </summary>
        public static bool EnableDebugOnCreation
        {
            get
            {
                return Instance._enableDebugOnCreation;
            }
            set
            {
                Instance._debug.PrintLine("Setting EnableDebugOnCreation to - " + value);
                Instance._enableDebugOnCreation = value;
            }
        }

        /// <summary>
        /// When true, CreatePrinter(object) uses the caller's hash code in hex as the identifier,
        /// so objects of one type usually get separate entries instead of sharing one.
        /// </summary>
        private bool _useHashCodeByDefault = false;
        /// <summary>
        /// Adds Hash to Printer Name when Name not given
        /// </summary>
        public static bool UseHashCodeByDefault
        {
            get
            {
                return Instance._useHashCodeByDefault;
            }
            set
            {
                Instance._debug.PrintLine("Setting UseHashCodeByDefault to - " + value);
                Instance._useHashCodeByDefault = value;
            }
        }

        private Utils.Sync _lock;

        /// <summary>
        /// Lock for whenever DebugManager is being accessed
        /// </summary>
        public Utils.Sync Lock
        {
            get
            {
                return _lock;
            }
            private set
            {
                _lock = value;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private Manager()
        {
            _allPrinters = new Dictionary<string, bool>();

            //Create debug instance which informs you when a new logger is created
            string pName = this.GetType().FullName;
            // The manager's own name goes into the dictionary directly, without the lock, as
            // disabled, so PrinterCount reports 1 before any printer has been created.
            _debug = new Printer(pName);
            _allPrinters.Add(pName, false);

            Lock = new Utils.Sync();
        }

        /// <summary>
        /// Get or Creates and Returns DebugManager object
        /// </summary>
        private static Manager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Manager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Global switch, on by default; PrinterEnabled reports only the per-name flag and does not
        /// read this.
        /// </summary>
        private bool _enabled = true;
        public static bool Enabled
        {
            get
            {
                return Instance._enabled;
            }
            set
            {
                Instance._debug.PrintLine("Setting All Debug to - " + value);
                Instance._enabled = value;
            }
        }

        public int AllPrintersCount()
        {
            try
            {
                Instance.Lock.Lock();
                // The count includes the manager's own entry, so after two distinct names have
                // been created it returns 3.
                return _allPrinters.Count;
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

        /// <summary>
        /// Gets the number of known printers
        /// </summary>
        public static int PrinterCount()
        {
            return Instance.AllPrintersCount();
        }

        /// <summary>
        /// Instantiate Unnamed Printer
        /// </summary>
        public static Printer CreatePrinter(object caller)
        {
            // The hash is formatted as uppercase hex: a hash of 255 gives identifier FF and a name
            // such as MyNs.MyType[FF].
            if (UseHashCodeByDefault)
                return CreatePrinter(caller, string.Format("{0:X}", caller.GetHashCode()));
            else
                return CreatePrinter(caller, null);
        }

        public static Printer CreatePrinter(object caller, string identifier)
        {
            // Only the caller's runtime type name is used, so every object of a type given no
            // identifier shares one registry entry.
            return CreatePrinter(caller.GetType().FullName, identifier);

        }

        /// <summary>
        /// Creates named Printer - NOTE: name cannot contain a space character
        /// </summary>
        public static Printer CreatePrinter(string callerName, string identifier)
        {
            string name;
            // With callerName MyNs.MyType and identifier 7 the name is MyNs.MyType[7]; a null
            // identifier leaves the bare caller name.
            if(identifier!=null)
                name = String.Format("{0}[{1}]", callerName, identifier);
            else
                name = callerName;

            // Splitting on a space yields one piece only when no space is present, so any space
            // anywhere in the combined name throws before anything is registered.
            if (name.Split(' ').Length != 1)
                throw new PrinterNameException("The name: " + name + " is not valid as it contains space");

            // A new Printer is returned on every call, even when the name is already registered.
            Printer newLog = new Printer(name);
            try
            {
                Instance.Lock.Lock();
                // A name already present keeps its current flag, so a printer enabled earlier
                // stays enabled when the same name is created again.
                if (!Instance._allPrinters.ContainsKey(name))
                {
                    if (DebugSubMessages == DebugSubsystemMessages.ON_FIRST_INSTANCE)
                        Instance._debug.PrintLine("Creating Logger - " + name);
                    Instance._allPrinters.Add(name, EnableDebugOnCreation);
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }
            // This message is sent after the lock is released, on every call, whether or not the
            // name was new.
            if (DebugSubMessages == DebugSubsystemMessages.EVERY_TIME)
                Instance._debug.PrintLine("Creating Logger - " + name);
            
            return newLog;
        }

        /// <summary>
        /// Removes a named printer
        /// </summary>
        /// <param name="printer"></param>
        public static void DestroyPrinter(Printer printer)
        {
            try
            {
                Instance.Lock.Lock();
                Instance._allPrinters.Remove(printer.Name);
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

        /// <summary>
        /// Permits debug messages to be printed for the named printer
        /// </summary>
        public static void EnablePrinter(string name)
        {
            try
            {
                Instance.Lock.Lock();
                // Unknown names are ignored rather than added, so a printer must be created before
                // it can be enabled.
                if (Instance._allPrinters.ContainsKey(name))
                {
                    Instance._debug.PrintLine("Enabling - " + name);
                    Instance._allPrinters[name] = true;
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

        /// <summary>
        /// Prevents debug messages from printing for the named printer
        /// </summary>
        public static void DisablePrinter(string name)
        {
            try
            {
                Instance.Lock.Lock();
                if (Instance._allPrinters.ContainsKey(name))
                {
                    Instance._debug.PrintLine("Disabling - " + name);
                    Instance._allPrinters[name] = false;
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

        /// <summary>
        /// Used to enable and disable debug printer messages from the console or PuTTy
        /// </summary>
        public static void ConsoleCommand(string[] command)
        {
            try
            {
                Instance.Lock.Lock();
                // A null array does nothing; only lengths 3 and 4 are acted on, and other lengths
                // or unrecognised flags are silently ignored.
                if (null != command)
                {
                    // /ez logger -all -on
                    // /ez logger -all -off
                    if (3 == command.Length)
                    {
                        // Element 0 is never examined; for example the array logger, -all, -on
                        // reaches the branch below.
                        if (command[1] == "-all")
                        {
                            //get all printer names
                            // Using LINQ to get Key list as Array 
                            var printerNameArray = Instance._allPrinters.Keys.Select(s => s).ToArray();

                            // The keys were copied into an array first, so these loops do not
                            // enumerate the dictionary while EnablePrinter and DisablePrinter
                            // write to it.
                            if (command[2] == "-on")
                            {
                                foreach (string name in printerNameArray)
                                    EnablePrinter(name);
                                EnableDebugOnCreation = true;
                            }
                            else if (command[2] == "-off")
                            {
                                foreach (string name in printerNameArray)
                                    DisablePrinter(name);
                                EnableDebugOnCreation = false;
                            }
                        }
                    }
                    // /ez logger -name printername -on
                    // /ez logger -name printername -off
                    else if (4 == command.Length)
                    {
                        // For example logger, -name, MyNs.MyType[7], -off disables that one name;
                        // it must match the registered key exactly, bracketed identifier included.
                        if (command[1] == "-name")
                        {
                            if (command[3] == "-on")
                            {
                                // The extra checks skip names that are unknown or already enabled,
                                // so no duplicate Enabling message is printed.
                                if (Instance._allPrinters.ContainsKey(command[2]) && !Instance._allPrinters[command[2]])
                                    EnablePrinter(command[2]);
                            }
                            else if (command[3] == "-off")
                            {
                                DisablePrinter(command[2]);
                            }
                        }
                    }
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }

        }

        public static bool PrinterEnabled(string name)
        {
            try
            {
                Instance.Lock.Lock();
                if (Instance._allPrinters.ContainsKey(name))
                {
                    return Instance._allPrinters[name];
                }
                return false;
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

        /// <summary>
        /// The subsystem string is the whole name with no identifier, so it must itself contain no
        /// space.
        /// </summary>
        public static Printer CreateSubSystem(string subsystem)
        {
            return CreatePrinter(subsystem, null);
        }
    }
}
