using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Qualevex.Utilities
{

	/// <summary>
	/// ConfigurationFile encapsulates a namespace of configuration values.
	/// 
	/// A configuration namespace can have a parent, which makes
	/// the parent namespace ancestors visible within the child config file.
	/// 
	/// A file can be read and written to its underlying storage location,
	/// or written to a brand new storage location. When 
	/// writing to a new storage location user can indicate if an
	/// existing file should be overwritten.
	/// 
	/// At this time, only read from and write to a file system location
	/// are supported. 
	/// 
	/// This class assumes a single file containing the configurations
	/// values.
	/// 
	/// File format is a simple key-value data store, one assignment per line.
	/// Lines can be commented with '//'
	/// </summary>
	public class ConfigurationFile
	{
        /// <summary>
        /// These are the status codes returned by load, save and save_as.
        /// </summary>
        public enum Error_code { OK, EXIST, NOEXIST, NOOPEN, NODIR, NOPERM, UNKNOWN };

        /// <summary>
        /// OVERWRITE, the default, lets an edit find a key in a parent and change the parent's
        /// value. OVERRIDE searches only this file, so an Add creates a local entry that hides the
        /// parent's.
        /// </summary>
        public enum WriteMode { OVERRIDE, OVERWRITE }

        /// <summary>
        /// Calcualted dir path when reading (load), then subsequent
        /// write (save) can use this if no path is specified.
        /// In addition the config path is used to compute where config
        /// log directories are stored.
        /// </summary>
        protected string _base_dir_path;

        /// <summary>
        /// Name of the last config read.  This
        /// is used for querying or deleting purposes
        /// </summary>
        protected string _last_config_name;

        /// <summary>
        /// Filename for the configuration in subsequent calls.  Read this
        /// out of path file path when it is given in load.
        /// </summary>
        protected string _config_file_name;

        /// <summary>
        /// Parent (supercedant) configuration file to use
        /// for search of values not defined here.
        /// </summary>
        protected ConfigurationFile _parent;

        /// <summary>
        /// Current write mode used when writing configuration values
        /// </summary>
        protected WriteMode _write_mode;

        /// <summary>
        /// Adds and edits set this flag; load and save clear it, and save_as leaves it unchanged.
        /// </summary>
        private bool _config_values_changed;

        /// <summary>
        /// Configuration values loaded from the file.
        /// </summary>
        protected IList<ConfigValue> _configValues = new List<ConfigValue>();

        /// <summary>
        /// Initialize a configuration file without a parent.
        /// </summary>
        public ConfigurationFile()
        {
            _parent = null;

            _write_mode = WriteMode.OVERWRITE;
            _config_values_changed = false;
        }

        /// <summary>
        /// Reload the configuration file from it's originally set
        /// load path and config_name.
        /// </summary>
        public Error_code reload()
        {
            return load(GetConfigFilePath());
        }

        /// <summary>
        /// Load a configuration file given its path.  Both the
        /// base dir path and config name specified in the path.
        /// The complete file path should be base_dir_path + "/"
        /// + config_name + "/" + config_file_name.
        /// </summary>
        /// <param name="path">base_dir/config_name/config_file_name</param>
        public Error_code load(string path)
        {
            // open the file for reading
            if (!System.IO.File.Exists(path))
                return Error_code.NOEXIST;

            // The list is cleared before parsing. If Parse throws on a bad line, the exception
            // leaves load and this file has no values, while the path fields keep their previous
            // contents.
            _configValues.Clear();

            using (StreamReader sr = new StreamReader(path))
            {
                Parse(sr, _configValues);
            }

            // path is split into its base directory, configuration name and file name, which
            // save, reload and DeleteConfiguration join again.
            string config_dir_path = System.IO.Path.GetDirectoryName(path);
            _base_dir_path = config_dir_path == "" ? "" : System.IO.Path.GetDirectoryName(config_dir_path);
            _last_config_name = System.IO.Path.GetFileName(config_dir_path);

            _config_values_changed = false;
            _config_file_name = System.IO.Path.GetFileName(path);

            return Error_code.OK;
        }

        /// <summary>
        /// Save and configuration file in its native location
        /// specified during load.
        /// </summary>
        public Error_code save()
        {
            // save only rewrites a file that already exists and never creates one; save_as handles
            // a new location.
            string path = GetConfigFilePath();
            if (!System.IO.File.Exists(path))
                return Error_code.NOEXIST;  // no base directory

            // Open the stream and write it out
            StreamWriter sw = null;
            try
            {

                // Opening truncates the existing file. Values are then written one per line, each
                // as its string form.
                sw = new StreamWriter(path);

            }
            catch
            {
                return Error_code.NOOPEN;
            }

            foreach (ConfigValue cval in _configValues)
            {
                sw.WriteLine(cval);
            }

            sw.Close();

            _config_values_changed = false;

            return Error_code.OK;
        }

        /// <summary>
        /// Save a configuration file back out in a new location.
        /// Allows use to specify overwrite if file already exists.
        /// </summary>
        /// <param name="path">new path where to store the config file</param>
        /// <param name="overwrite">True if overwriting an existing file</param>
        public Error_code save_as(string path, bool overwrite)
        {
            // Create the directory path
            StreamWriter sw = null;

            // Open the stream and write it out
            try
            {
                // Missing directories are created before the overwrite check, so an EXIST result
                // can still leave new directories behind.
                string dirname = System.IO.Path.GetDirectoryName(path);

                if (!System.IO.Directory.Exists(dirname))
                {
                    System.IO.Directory.CreateDirectory(dirname);
                }

                // This returns before opening, so an existing file is untouched unless overwrite
                // is true.
                if (System.IO.File.Exists(path) && !overwrite)
                    return Error_code.EXIST;

                sw = new StreamWriter(path);

            }
            catch
            {
                // Any failure in creating the directory or opening the file is reported as NOOPEN.
                return Error_code.NOOPEN;
            }

            foreach (ConfigValue cval in _configValues)
            {
                sw.WriteLine(cval);
            }

            sw.Close();

            // The change flag and the remembered file name are not updated here.
            return Error_code.OK;
        }

        /// <summary>
        /// Delete and configuration which has been loaded or last saved.
        /// </summary>
        public bool DeleteConfiguration()
        {
            // An empty name makes GetConfigDirPath use _last_config_name.
            return DeleteConfiguration("");
        }

        /// <summary>
        /// Delete a named configuration in the directory specified
        /// during initialization.
        /// </summary>
        public bool DeleteConfiguration(string config_name)
        {
            try
            {
                string config_dir_path = GetConfigDirPath(config_name);

                // An empty path means the name contains characters not valid in a path.
                if (config_dir_path == "")
                {
                    return false;
                }

                string path = config_dir_path + '/' +_config_file_name;

                System.IO.File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Read a configuration value from the Configuration file as requested
        /// by the name.  Look in parent configuration file for this or parents parent
        /// if it is not defined in this configuration.
        /// </summary>
        /// <param name="name"> key/name of configuration value</param>
        /// <param name="value">value return variable</param>
        public bool GetConfigVal(string name, out double value)
        {
            // The lookup always walks the parent chain, so a value here hides the same key in any
            // ancestor.
            ConfigValue val = FindConfigVal(name);

            try
            {
                if (val != null)
                    value = val.GetDouble();
                else
                {
                    value = 0;
                    return false;
                }
                return true;
            }
            catch
            {
                // A value that exists but fails conversion is treated like a missing one: the
                // result is 0 and false.
                value = 0;
                return false;
            }

        }

        /// <summary>
        /// Read a configuration value from the Configuration file as requested
        /// by the name.  Look in parent configuration file for this or parents parent
        /// if it is not defined in this configuration.
        /// </summary>
        /// <param name="name"> key/name of configuration value</param>
        /// <param name="value">value return variable</param>
        public bool GetConfigVal(string name, out int value)
        {
            ConfigValue val = FindConfigVal(name);

            try
            {
                if (val != null)
                    value = val.GetInt();
                else
                {
                    value = 0;
                    return false;
                }
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }

        }

        /// <summary>
        /// Read a configuration value from the Configuration file as requested
        /// by the name.  Look in parent configuration file for this or parents parent
        /// if it is not defined in this configuration.
        /// </summary>
        /// <param name="name"> key/name of configuration value</param>
        /// <param name="value">value return variable</param>
        public bool GetConfigVal(string name, out long value)
        {
            ConfigValue val = FindConfigVal(name);

            try
            {
                if (val != null)
                    value = val.GetLong();
                else
                {
                    value = 0;
                    return false;
                }
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }

        }

        /// <summary>
        /// Read a configuration value from the Configuration file as requested
        /// by the name.  Look in parent configuration file for this or parents parent
        /// if it is not defined in this configuration.
        /// </summary>
        /// <param name="name"> key/name of configuration value</param>
        /// <param name="value">value return variable</param>
        public bool GetConfigVal(string name, out short value)
        {
            ConfigValue val = FindConfigVal(name);

            try
            {
                if (val != null)
                    value = val.GetShort();
                else
                {
                    value = 0;
                    return false;
                }
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }

        }

        /// <summary>
        /// Read a configuration value from the Configuration file  or its
        /// ancenstor configuration file
        /// </summary>
        /// <param name="name"> key/name of configuration value</param>
        /// <param name="value">value return variable</param>
        public bool GetConfigVal(string name, out string value)
        {
            ConfigValue val = FindConfigVal(name);

            try
            {
                if (val != null)
                    value = val.GetString();
                else
                {
                    value = null;
                    return false;
                }
                return true;
            }
            catch
            {
                value = null;
                return false;
            }

        }



        /// <summary>
        /// Read a configuration value from the Configuration file as requested
        /// by the name.  Look in parent configuration file for this or parents
        /// parent if it is not defined in this configuration.
        /// </summary>
        /// <param name="name"> key/name of configuration value</param>
        /// <param name="value">value return variable</param>
        public bool GetConfigVal(string name, out IList<ConfigValue> value)
        {
            ConfigValue val = FindConfigVal(name);

            try
            {
                if (val != null)
                    value = val.GetArray();
                else
                {
                    value = null;
                    return false;
                }
                return true;
            }
            catch
            {
                value = null;
                return false;
            }

        }

        /// <summary>
        /// Get configuration value as a double or if it
        /// is not defined, set it to the default specified.
        /// </summary>
        /// <param name="name">config name</param>
        /// <param name="value">value to fetch</param>
        /// <param name="defaultVal">default if config name not set</param>
        public bool GetConfigValDefault(string name, out double value, double defaultVal)
        {
            // This returns false whenever the default was used, whether the key was missing or
            // could not be converted.
            if (GetConfigVal(name, out value))
            {
                return true;
            }
            else
            {
                value = defaultVal;
                return false;
            }
        }
        /// <summary>
        /// Get configuration value as an int or if it
        /// is not defined, set it to the default specified.
        /// </summary>
        /// <param name="name">config name</param>
        /// <param name="value">value to fetch</param>
        /// <param name="defaultVal">default if config name not set</param>
        public bool GetConfigValDefault(string name, out int value, int defaultVal)
        {
            if (GetConfigVal(name, out value))
            {
                return true;
            }
            else
            {
                value = defaultVal;
                return false;
            }
        }
        /// <summary>
        /// Get configuration value as a long or if it
        /// is not defined, set it to the default specified.
        /// </summary>
        /// <param name="name">config name</param>
        /// <param name="value">value to fetch</param>
        /// <param name="defaultVal">default if config name not set</param>
        public bool GetConfigValDefault(string name, out long value, long defaultVal)
        {
            if (GetConfigVal(name, out value))
            {
                return true;
            }
            else
            {
                value = defaultVal;
                return false;
            }
        }
        /// <summary>
        /// Get configuration value as a short or if it
        /// is not defined, set it to the default specified.
        /// </summary>
        /// <param name="name">config name</param>
        /// <param name="value">value to fetch</param>
        /// <param name="defaultVal">default if config name not set</param>
        public bool GetConfigValDefault(string name, out short value, short defaultVal)
        {
            if (GetConfigVal(name, out value))
            {
                return true;
            }
            else
            {
                value = defaultVal;
                return false;
            }
        }
        /// <summary>
        /// Get configuration value as a string or if it
        /// is not defined, set it to the default specified.
        /// </summary>
        /// <param name="name">config name</param>
        /// <param name="value">value to fetch</param>
        /// <param name="defaultVal">default if config name not set</param>
        public bool GetConfigValDefault(string name, out string value, string defaultVal)
        {
            if (GetConfigVal(name, out value))
            {
                return true;
            }
            else
            {
                value = defaultVal;
                return false;
            }
        }

        /// <summary>
        /// Add a key-value pair to this Configuration file.  If key
        /// already exists, update it.
        /// </summary>
        public void AddConfigVal(string name, int val)
        {
            // EditConfigVal changes an existing entry in place, and a new entry is appended only
            // when it finds none. So a name is never added twice to this file's list.
            if (!EditConfigVal(name, val))
            {
                ConfigValue newval = new ConfigValue(name, val);
                _configValues.Add(newval);
                _config_values_changed = true;
            }
        }

        /// <summary>
        /// Add a key-value pair to this Configuration file.  If key
        /// already exists, update it.
        /// </summary>
        public void AddConfigVal(string name, long val)
        {
            if (!EditConfigVal(name, val))
            {
                ConfigValue newval = new ConfigValue(name, val);
                _configValues.Add(newval);
                _config_values_changed = true;
            }
        }

        /// <summary>
        /// Add a key-value pair to this Configuration file.  If key
        /// already exists, update it.
        /// </summary>
        public void AddConfigVal(string name, double val)
        {
            if (!EditConfigVal(name, val))
            {
                ConfigValue newval = new ConfigValue(name, val);
                _configValues.Add(newval);
                _config_values_changed = true;
            }
        }

        /// <summary>
        /// Add a key-value pair to this Configuration file.  If key
        /// already exists, update it.
        /// </summary>
        public void AddConfigVal(string name, string val)
        {
            if (!EditConfigVal(name, val))
            {
                ConfigValue newval = new ConfigValue(name, val);
                _configValues.Add(newval);
                _config_values_changed = true;
            }
        }

        /// <summary>
        /// Edit the value of an existing key.  Return false if
        /// it does not exist.
        /// </summary>
        public bool EditConfigVal(string name, double value)
        {
            bool changed = false;

            // Whether the parent chain is searched follows the write mode; see WriteMode.
            ConfigValue val = FindConfigVal(name, _write_mode == WriteMode.OVERWRITE);

            if (val != null)
            {
                val.SetValue(value);
                // The flag is set even when the new value equals the old one, and also when the
                // entry belongs to a parent.
                _config_values_changed = true;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Edit the value of an existing key.  Return false if
        /// it does not exist.
        /// </summary>
        public bool EditConfigVal(string name, int value)
        {
            bool changed = false;

            ConfigValue val = FindConfigVal(name, _write_mode == WriteMode.OVERWRITE);

            if (val != null)
            {
                val.SetValue(value);
                _config_values_changed = true;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Edit the value of an existing key.  Return false if
        /// it does not exist.
        /// </summary>
        public bool EditConfigVal(string name, long value)
        {
            bool changed = false;

            ConfigValue val = FindConfigVal(name, _write_mode == WriteMode.OVERWRITE);

            if (val != null)
            {
                val.SetValue(value);
                _config_values_changed = true;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Edit the value of an existing key.  Return false if
        /// it does not exist.
        /// </summary>
        public bool EditConfigVal(string name, string value)
        {
            bool changed = false;

            ConfigValue val = FindConfigVal(name, _write_mode == WriteMode.OVERWRITE);

            if (val != null)
            {
                val.SetValue(value);
                _config_values_changed = true;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Edit the value of an existing key.  Return false if
        /// it does not exist.
        /// </summary>
        public bool EditConfigVal(string name, IList<ConfigValue> value)
        {
            bool changed = false;

            ConfigValue val = FindConfigVal(name, _write_mode == WriteMode.OVERWRITE);

            if (val != null)
            {
                val.SetValue(value);
                _config_values_changed = true;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Return whether configuration values have changed since
        /// they were last read out or written out
        /// </summary>
        public bool GetConfigValuesChanged()
        {
            return _config_values_changed;
        }


        /// <summary>
        /// Return the configuration file containing configuration values
        /// that are overridden by this one.
        /// </summary>
        public ConfigurationFile GetParent()
        {
            return _parent;
        }

        /// <summary>
        /// Return whether this is the root configuration file, which
        /// has no values that are overridden by other configurations.
        /// </summary>
        public bool IsRoot()
        {
            return (GetParent() == null);
        }

        /// <summary>
        /// Return the named component based on the name registered
        /// for the class
        /// </summary>
        public string GetComponentName(string class_name,int instance_num)
        {
            // A negative instance number adds no suffix. Example: "Pump", 2 gives the key
            // "Pump_2_Component_Name" with default "Pump_2"; "Pump", -1 gives
            // "Pump_Component_Name" with default "Pump".
            string param = class_name + (instance_num < 0 ? "" : "_" + instance_num);

            string name;
            this.GetConfigValDefault(param + "_Component_Name", out name, param);

            return name;
        }

        /// <summary>
        /// Get the log directory path from the configuration.
        /// </summary>
        public string GetLogDirPath()
        {
            string log;
            // This falls back to "../logs" when unset. A relative path resolves against the
            // process's current directory.
            this.GetConfigValDefault("LOG_DIR_PATH", out log, "../logs");
            return log;
        }

        /// <summary>
        /// Get the base directory for loading all configurations.
        /// </summary>
        public string GetCfgDirPath()
        {
            // This is null until load or SetBaseDirPath runs.
            return _base_dir_path;
        }


        /// <summary>
        /// Given a configuration name in the configuration directory
        /// and configuration name as may be specified in methods below, return whether the configuration
        /// directory with config_name in the configuration directory exists.
        /// </summary>
        protected bool ConfigDirPathExists(String config_name)
        {
            try 
            {
                // Any error while building or checking the path counts as not existing.
                return System.IO.Directory.Exists(GetConfigDirPath(config_name));
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Remove a configuration directory from the file system.  Succeed
        /// if it does not exist.
        /// </summary>
        protected bool RemoveConfigDirPath(String config_name)
        {
            // A missing directory counts as success.
            if (!ConfigDirPathExists(config_name))
                return true;

            try
            {
                // Directory.Delete without recursion fails on a non-empty directory, and this then
                // returns false.
                System.IO.Directory.Delete(GetConfigDirPath(config_name));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set the configuration file name to be used to store the configuration values.
        /// </summary>
        protected void SetConfigFileName(string file_name) 
        {
	        _config_file_name = file_name;
        } //SetconfigFileName


        /// <summary>
        /// Set the base directory for configurations.
        /// </summary>
        protected void SetBaseDirPath(string base_dir_path)
        {
	        _base_dir_path = base_dir_path;
        }


        /// <summary>
        /// Set the parent or supercedant configuration file
        /// </summary>
        protected void SetParent(ConfigurationFile parent)
        {
            _parent = parent;
        }

        /// <summary>
        ///  Look in current configuration file for a configuration value
        ///  as specified by the name.
        /// </summary>
        /// <param name="name">configuration name</param>
        protected ConfigValue FindConfigVal(string name)
        {
            return FindConfigVal(name, true);
        }

        /// <summary>
        /// Look in this configuration file and recursively
        /// to its parent configuration files to find the 
        /// current configuration value of the configuration name
        /// passed in 'name'
        /// </summary>
        protected ConfigValue FindConfigVal(string name, bool recurse)
        {
            // This file's own entries win over the parent's. Names are compared case-sensitively,
            // by ordinal equality.
            foreach (ConfigValue val in _configValues)
            {
                if (name.Equals(val.Name))
                {
                    return val;
                }
            }

            // Rlook in parent
            if (recurse && _parent != null)
            {
                // The parent goes on through its own parents up to a root, so parents must not
                // form a cycle.
                return _parent.FindConfigVal(name, true);
            }
            else
                return null;

        }
       
        /// <summary>
        /// Parse the configuration and store it into the IList
        /// structure configVals.  Assume it begins as empty.
        /// </summary>
        private static void Parse(StreamReader sr, IList<ConfigValue> configVals)
        {
            // Use a dictionary to prevent multiple entries with the same key.
            IDictionary<string, ConfigValue> configDict = new Dictionary<string, ConfigValue>();

            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Whitespace around each line is ignored. Only whole lines starting with // are
                // skipped as comments.
                line = line.Trim();

                if (line.Length == 0)   // blank line
                    continue;
                if (line.StartsWith("//")) //skip comments
                    continue;

                // Compose our line
                ConfigValue nval = ConfigValue.NewFromAssignment(line);

                // Extract the name
                if (nval == null)
                {
                    // One bad line aborts the whole parse with an exception.
                    throw new Exception("Failed to parse: " + line);
                }

                // A repeated name keeps the last assignment in the file.
                configDict[nval.Name] = nval;
                // Delay put on the config list until we make sure there are no duplicates.
            }

            // Entries are added only after all lines are read, so the list holds one entry per
            // name.
            foreach (KeyValuePair<string, ConfigValue> kv in configDict)
            {
                configVals.Add(kv.Value);
            }
        }


        //// METHODS RELATED TO CONFIGURATION DIRECTORY PATHS ////
        /// <summary>
        /// Just give me the configuration file directory path.
        /// </summary>
        private String GetConfigDirPath(String config_name)
        {
            // ".." and "" are accepted as they are. Any other name must pass IsValidPathComponent,
            // or "" is returned to signal failure.
            if (config_name != ".." && config_name != "" && !IsValidPathComponent(config_name)) {
                return "";  // fail
            }
            String config_name_to_use =
                (config_name == "") 
                    ?  _last_config_name
                    : config_name;
                    
            if (config_name_to_use == "..") {
            	return _base_dir_path.Substring(0,_base_dir_path.Length);
            }
            else {
	            return System.IO.Path.Combine(_base_dir_path, config_name_to_use);
            }
        }

        /// <summary>
        /// The loaded file's path, base_dir/config_name/config_file_name, or "" before a load.
        /// </summary>
        private String GetConfigFilePath()
        {
            return _config_file_name == null ? "" : System.IO.Path.Combine(GetConfigDirPath(""), _config_file_name);
        }

        /// <summary>
        /// Determine if the supposed configuration path component is valid.
        /// In particular make sure that it doesn't contain invalid path characters.
        /// </summary>
        private bool IsValidPathComponent(String str)
        {
            char[] invalid = System.IO.Path.GetInvalidPathChars();


            foreach (char c in invalid)
                if (str.Contains("" + c))
                    return false;

            return true;
        }
	}

}
