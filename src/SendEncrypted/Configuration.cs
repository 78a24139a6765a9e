/*
 * Stores whether a warning dialog is enabled and saves or loads that setting as an XML file;
 * loading logs any error and returns null instead of throwing.
 */
#region

using System;
using System.IO;
using System.Xml.Serialization;

#endregion

namespace SendEncrypted
{
    [Serializable]
    public class Configuration
    {
        /// <summary>
        /// Defaults to true, so a file without this element leaves the warning enabled.
        /// </summary>
        private bool _warningDlg=true;
        public bool WarningDlg
        {
            get { return _warningDlg; }
            set { _warningDlg = value; }
        }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances.
        /// </summary>
        public Configuration()
        {
        }

        public static void Serialize(string file, Configuration c)
        {
            XmlSerializer ser = new XmlSerializer(c.GetType());
            // CreateText replaces any existing file at this path.
            StreamWriter writer = File.CreateText(file);
            ser.Serialize(writer, c);
            writer.Flush();
            writer.Close();
        }

        public static Configuration Deserialize(string file)
        {
            Configuration c=null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(Configuration));
                using (StreamReader reader = File.OpenText(file))
                {
                    c = (Configuration)ser.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                LogThis.Log.LogThis("Exception: Error loading config file" + ex.Message,
                                    LogThis.eloglevel.error);
            }
            // Still null here if the file was missing or its XML could not be read, so callers
            // must check.
            return c;
        }
    }
}
