/*
 * Holds the settings of one named SimApi instance and stores them as XML in a separate file for
 * each name. Load deserializes that file and returns null on any failure. LoadOrCreate falls back
 * to a new instance with default values, and Save overwrites the file. Name is never written to
 * the file, and every name passes through FixName, so null and empty names both become "Default"
 * and select the same file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;
using MFCSAccess.Base;

namespace MFCSAccess.Adapter
{
    public class Configuration
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances; the Name setter
        /// turns the empty name into "Default".
        /// </summary>
        public Configuration() : this("") { }

        public Configuration(string name)
        {
            Name = name;
        }

        // Write the configuration to file
        public void Save()
        {
            // Runs before the file is opened, so a thrown validation exception leaves any existing
            // file untouched.
            ValidateConfiguration();

            XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
            // FileMode.Create truncates an existing file. Errors here propagate to the caller,
            // unlike in Load.
            using (var stream = new System.IO.FileStream(GetConfigurationFilePath(Name),
                System.IO.FileMode.Create))
            using (var writer = new System.IO.StreamWriter(stream, new UTF8Encoding()))
            {
                serializer.Serialize(writer, this);
            }
        }

        // Read the configuration from file
        public static Configuration Load(string name)
        {
            // FixName will convert null and empty strings to "Default"
            string fixedName = FixName(name);
            // Any failure, such as a missing file or malformed XML, is swallowed and reported as
            // null.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                using (var stream = new System.IO.FileStream(GetConfigurationFilePath(fixedName),
                    System.IO.FileMode.Open))
                using (var reader = new System.IO.StreamReader(stream))
                {
                    // Only public read/write properties are read back. UserName and Password are
                    // get-only, so they keep their defaults.
                    Configuration config = (Configuration)(serializer.Deserialize(reader));
                    // The name is not stored in the file, so restore the requested one
                    config.Name = name;
                    return config;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Configuration LoadOrCreate(string name)
        {
            // A null result means the file could not be read. The new instance then has only the
            // property defaults, for example a null DatabasePath, and it is not saved here.
            Configuration configuration = Configuration.Load(name);
            if (configuration is null)
            {
                return new Configuration(name);
            }
            else
            {
                return configuration;
            }
        }

        private static string FixName(string name)
        {
            if (!String.IsNullOrEmpty(name))
                return name;
            else
                return "Default";
        }

        private static string GetConfigurationFilePath(string name)
        {
            // For example, the name "Lab" gives MFCSAccessSimApiLab.xml and the default name gives
            // MFCSAccessSimApiDefault.xml, both in the folder built by Misc.GetFilePath.
            return Misc.GetFilePath(String.Format("MFCSAccessSimApi{0}.xml", name));
        }

        public static string GetLogFilePath(string name)
        {
            return Misc.GetLogFilePath(name);
        }

        [XmlIgnore]
        [CategoryAttribute("Instance"),
        DescriptionAttribute("The name of the SimApi instance."),
        ReadOnly(true), Browsable(false)
        ]
        public string Name
        {
            get { return _name; }
            // Normalizing in the setter keeps Name non-empty whether it is set by a constructor,
            // by Load or through a property grid.
            set { _name = FixName(value); }
        }

        [CategoryAttribute("MFCS Database settings"),
        DescriptionAttribute("The path to the MFCS/win database folder. Typically a UNC share (" +
            "\\\\server\\MFCS_win\\Database), but can also be a local path if you run the SimApi on " +
            "the MFCS computer. The user running the SimApi needs read/write-access to this folder."
        ),
        DisplayName("Database folder")
        ]
        public string DatabasePath { get; set; }

        [CategoryAttribute("SimApi log settings"),
        DescriptionAttribute("Controls how much information is written to the log file (Debug, Information, Warning, Error, Critical). " +
            "Debug is helpful for troubleshooting issues with the SimApi, but increases disk usage and can affect performance negatively. " +
            "Information is recommended for production use."),
        DisplayName("Log Level")
        ]
        public LogLevel LogLevel { get; set; } = MFCSAccess.Base.LogLevel.Information;

        /// <summary>
        /// FileLogger multiplies this value by 1048576 to get bytes, and a value of 0 turns
        /// rotation off.
        /// </summary>
        [CategoryAttribute("SimApi log settings"),
        DescriptionAttribute("Controls the max size of the log file before creating a new file. Setting this to 0 means infinite size."),
        DisplayName("Log Max Size (MB)")
        ]
        public UInt64 LogMaxSize { get; set; } = 10; // Megabytes

        [CategoryAttribute("MFCS Database settings"),
        DescriptionAttribute("The name of the Microsoft Access ODBC driver that the SimApi should use. " +
            "Must correspond to a driver listed in Windows ODBC Data Sources (32-bit or 64-bit depending on the SimApi you are configuring)."
        ),
        DisplayName("Microsoft Access ODBC driver name")
        ]
        public string Driver { get; set; } = "Microsoft Access Driver (*.mdb, *.accdb)";

        /// <summary>
        /// This property is get-only, so XmlSerializer neither writes nor reads it, and its value
        /// is the same in every configuration.
        /// </summary>
        [Browsable(false)]
        public string UserName { get; } = "MFCSUser";
        [Browsable(false)]
        public string Password { get; } = "";

        /// <summary>
        /// Used in the startup log of Connection; it lists neither UserName nor Password.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("Name: {0}\n", Name);
            stringBuilder.AppendFormat("DatabaseFolder: {0}\n", DatabasePath);
            stringBuilder.AppendFormat("Driver: {0}\n", Driver);
            stringBuilder.AppendFormat("LogLevel: {0}\n", LogLevel);
            stringBuilder.AppendFormat("LogMaxSize: {0}", LogMaxSize);
            return stringBuilder.ToString();
        }

        private void ValidateConfiguration()
        {
            List<string> errors = new List<string>();

            if (errors.Count > 0)
                throw new Exception(string.Format("Errors were found in the configuration.\n{0}\n\nAll properties marked with an asterisk (*) are required", errors));
        }

        private string _name;
    }
}
