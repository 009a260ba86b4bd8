using System;
using System.Collections.Generic;
using System.Threading;

namespace Qualevex.Utilities
{
    /// <summary>
    /// ComponentInterface defines a set of common mechanisms
    /// for defining and using command interfaces and interface
    /// properties, as well as serving interface command request
    /// and status request.
    /// It is intended to be inherited by a component,
    /// which then registers actions and properties and
    /// handles commands in process_command().
    /// 
    /// Client side is similar in that it accesses the interface
    /// cmd shared memory, cmdQ and interface properites.
    /// </summary>
    public class ComponentInterface:System.MarshalByRefObject
    {
        /// <summary>
        /// Smallest strlen for command or shared memory string arguments.
        /// </summary>
        public static readonly int MAXSTRLEN=4096;

        /// <summary>
        /// Default maximum interface wait time 
        /// between activation and polling of the interface
        /// for command state.
        /// </summary>
        public static readonly int DEFAULT_MAX_WAIT_MILLIS = 2000;

        /// <summary>
        /// Preferred maximum interval for polling command activity update.
        /// </summary>
        public static readonly int PREFERRED_MAX_WAIT_MILLIS = 2000;

        /// <summary>
        /// Command from command string to integer action id.
        /// </summary>
        protected IDictionary<string, int> _cmdName2Int;
 
        /// <summary>
        /// Pointer to where the last action id is
        /// in the properties shared memory
        /// </summary>
        protected int _last_action_id_ptr;

        /// <summary>
        /// Pointer to where the latest action id is,
        /// so we know what action has most recently
        /// been prompted in the properties shared memory
        /// </summary>
        protected int _property_action_id_ptr;

        /// <summary>
        /// Pointer to where the maximum amount of wait time
        /// between status polling within the properties
        /// shared memory
        /// </summary>
        protected int _property_max_wait_millis_ptr;

        /// <summary>
        /// Integer id number that makes up the name of the 
        /// properties shared memory
        /// </summary>
        protected int _idnum;

        /// <summary>
        /// Command and action properties area
        /// </summary>
        protected SharedMem _properties;

        /// <summary>
        /// Command queue for server
        /// </summary>
        protected MessageQ _cmdQ;

        /// <summary>
        ///Semaphore indicating an active command
        /// </summary>
        protected Semaphore _action_start_signal;

        /// <summary>
        /// Signal when command has been serviced and done
        /// </summary>
        protected Semaphore _action_done_signal;

        /// <summary>
        /// Mutex for the command and action properties area
        /// </summary>
        protected Mutex _action_mutex;

        /// <summary>
        /// size of command shared memory.
        /// </summary>
        protected int _qsize;

        /// <summary>
        /// offset to next memory area in shared memory
        /// </summary>
        protected int _offset;

        /// <summary>
        /// Whether the interface has been initialized
        /// </summary>
        protected bool _initialized;

        /// <summary>
        /// Name of this component interface.
        /// </summary>
        protected String _ifname="";

        
        /// <summary>
        /// Initialize and empty interface
        /// </summary>
        public ComponentInterface()
        {
            _initialized = false;
            _cmdName2Int = new Dictionary<string, int>();

            _properties = null;
            _cmdQ = null;
            _action_start_signal = null;
            _action_done_signal = null;
            _action_mutex = null;
            _idnum = 0;

            _last_action_id_ptr = 0;

            // The properties layout is one int each: 0 last action id, 4 current action id, 8 max
            // wait millis. _offset ends at 12, which is the size of the properties memory. Clients
            // and servers read it by offset, so both constructors must build this same layout.
            _offset = 4;
            _property_action_id_ptr = _offset;
            _offset += 4;
            _property_max_wait_millis_ptr = _offset;
            _offset += 4;

            _qsize = MAXSTRLEN;
        }

        /// <summary>
        /// Create and empty interface with a name, but do not initialize.
        /// </summary>
        public ComponentInterface(String name)
        {
            _initialized = false;
            _cmdName2Int = new Dictionary<string, int>();

            _properties = null;
            _cmdQ = null;
            _action_start_signal = null;
            _action_done_signal = null;
            _action_mutex = null;

            _idnum = 0;
            _last_action_id_ptr = 0;

            // This is the same layout as in the default constructor.
            _offset = 4;
            _property_action_id_ptr = _offset;
            _offset += 4;
            _property_max_wait_millis_ptr = _offset;
            _offset += 4;

            _qsize = MAXSTRLEN;
            _ifname = name;
        }

        ~ComponentInterface()
        {
            if (_action_done_signal != null)
            {
                _action_done_signal = null;
            }

            if (_action_mutex != null)
            {
                _action_mutex = null;
            }

            if (_action_start_signal != null)
            {
                _action_start_signal = null;
            }
            if (_cmdQ != null)
            {
                _cmdQ.Dispose();
                _cmdQ = null;
            }

            if (_properties != null)
            {
                _properties.Dispose();
                _properties = null;
            }

            _initialized = false;
        }

        /// <summary>
        /// Whether the command interface has been disposed
        /// </summary>
        public bool Disposed
        {
            get
            {
                // A null done signal means initialize never ran, failed, or the object was
                // finalized.
                return (_action_done_signal == null);
            }
        }

        /// <summary>
        /// Handle a received client command.
        /// This method must be overridden in components providing interfaces.
        /// </summary>
        public virtual String process_command(Command cmd)
        {
            // This is the default reply for components that do not override the method.
            return "";
        }

        /// <summary>
        /// Return command name to int mapping
        /// </summary>
        public IDictionary<string, int> CmdName2Int 
        {
            get
            {
                return _cmdName2Int;
            }
        }

        /// <summary>
        /// Return interface name
        /// </summary>
        public String IFName
        {
            get
            {
                return _ifname;
            }

        }

        /// <summary>
        /// Maximum interface wait time between activation and polling of the interface
        ///   for command status.
        /// </summary>
        public int MaxWaitMillis
        {
            get
            {
                // The value is read from shared memory, so it reflects a setting made by any
                // process using the interface. initialize must have succeeded first.
                return GetPropertyMaxWaitMillis();
            }
            set
            {
                SetPropertyMaxWaitMillis(value);
            }
        }


        /// <summary>
        /// Initialize the interface using its name.  Creates or attaches to the
        /// properties shared memory, the command queue, the action start and
        /// done semaphores and the action mutex.
        /// </summary>
        public virtual bool initialize()
        {
            // Without a name nothing is created and false is returned.
            if (_ifname == "")
            {
                return false;
            }

            return initialize(_ifname);
        }

        public virtual bool initialize(string name)
        {
            // Once initialized, later calls return true without touching the objects or the name.
            if (!_initialized)
            {
                _ifname = name;

                try
		        {
                    if (_properties == null)
                    {
			            // All object names derive from the interface name, so client and server
			            // meet by using the same name. The mapping is _offset bytes, just the
			            // properties area.
			            _properties = new SharedMem(_ifname+"_properties",  _offset,false);
                    }

                    if (_cmdQ == null)
                    {
        			    _cmdQ = new MessageQ(_ifname+"_cmdQ", _qsize);
                    }

                    if (_action_start_signal == null)
                    {
        			    // The start signal begins at 0 and holds at most 100 pending releases;
        			    // releasing beyond that throws.
        			    _action_start_signal = new Semaphore(0,100,_ifname + "_action_start_signal");
                    }

                    if (_action_done_signal == null)
                    {
        			    // The done signal holds at most one release, so a second Release before a
        			    // wait throws SemaphoreFullException.
        			    _action_done_signal = new Semaphore(0,1,_ifname + "_action_done_signal");
                    }

                    if (_action_mutex == null)
                    {
        			    _action_mutex = new Mutex(false,_ifname+"_action_mutex");
                    }

                    // We should do all of these properties in initialize for server only
                    if (_properties.Created)
                    {
                        // Only the process that created the properties memory sets the default
                        // wait. Attachers keep whatever value is already there.
                        this.SetPropertyMaxWaitMillis(DEFAULT_MAX_WAIT_MILLIS);
                    }

                    _initialized = true;
    		    }
                catch
                {
        			// Any exception ends up here. The objects created so far are closed and
        			// dropped, and initialize returns false instead of throwing.
        			if (_action_mutex != null)
                    {
                        _action_mutex.Close();
                        _action_mutex = null;
                    }

        			if (_action_done_signal != null)
                    {
                        _action_done_signal.Close();
                        _action_done_signal = null;
                    }

	        		if (_action_start_signal != null)
                    {
                        _action_start_signal.Close();
                        _action_start_signal = null;
                    }

        			if (_cmdQ != null)
                    {
        				_cmdQ.Dispose();
                        _cmdQ = null;
                    }

			        if (_properties != null)
                    {
				        _properties.Dispose();
                        _properties = null;
                    }

			        _initialized = false;
                }
            }

            return _initialized;
        }

        /// <summary>
        /// Whether we are successfully initialized or not
        /// </summary>
        public bool initialized
        {
            get
            {
                return _initialized;
            }
        }

        /// <summary>
        /// Get a new action id so associating action activity
        /// and completion can be associated uniquely in time.
        /// </summary>
        protected int GetNewActionID()
        {
            int new_action_id;

            // The read, increment and write take no lock here, so callers in different processes
            // must go through a shared lock to get distinct ids. Example: a stored 41 is returned
            // and stored as 42.
            new_action_id = _properties.UnsafeReadInt(_last_action_id_ptr);

	        new_action_id++;

            _properties.UnsafeWrite(_last_action_id_ptr,new_action_id);
 
            return new_action_id;
        }

        /// <summary>
        /// Return the current activity ID for action.
        /// </summary>
        protected int GetPropertyActionID()
        {
            return _properties.UnsafeReadInt(_property_action_id_ptr);
        }

        /// <summary>
        /// Signal action id within property shared to note completion of
        /// command.
        /// </summary>
        protected void SetPropertyActionId(int action_id)
        {
            _properties.UnsafeWrite(_property_action_id_ptr,action_id);
        }

        /// <summary>
        /// Return maximum wait interval.
        /// </summary>
        protected int GetPropertyMaxWaitMillis()
        {
	        return _properties.UnsafeReadInt(_property_max_wait_millis_ptr);
        }

        /// <summary>
        /// Set maximum wait interval interface memory
        /// </summary>
        protected void SetPropertyMaxWaitMillis(int max_wait_millis)
        {
        	_properties.UnsafeWrite(_property_max_wait_millis_ptr,max_wait_millis);
        }
    }
}
