using System;
using System.Configuration;
using Lorralor.Core.Logging;
using System.Runtime.Serialization;
using System.IO;
using Lorralor.Core.Encryption;

namespace Lorralor.Assemble.ViewModel.Common
{
    /// <summary>
    /// Globale Konfiguration einer Umgebung. Die Daten werden in der Anwendungskonfiguration (app.config) abgelegt.
    /// </summary>
    public class Config
    {
        #region Attribute

        /// <summary>
        /// Must be assigned before GetApplicationConfig returns anything other than null.
        /// </summary>
        public static Configuration Configuration = null;
        static string _privateConfigPath;
        /// <summary>
        /// Cached by GetApplicationConfig and never reset.
        /// </summary>
        static ClientSettingsSection _settingsSection = null;
        private static string _filePath = string.Empty;
        private static string _schemaPath = string.Empty;
        private static string _functionblockPath = string.Empty;
        private static string _controlsystemPath = string.Empty;
        private static string _visualizationPath = string.Empty;
        private static string _backupPath = string.Empty;

        /// <summary>
        /// Standart-Abstand der GridLinien im Zeichenbereich.
        /// </summary>
        public static ushort GridPixel = 15;

        private static bool _gridLineFixedLd = true;
        private static bool _gridLineFixedVd = false;
        private static bool _fullModus = false;
        private static bool _lanrero = false;
        private static bool _Preview = true;
        private static int _AutoSaveMinutes = 10;
        private static bool _ShowConnectors = true;
        #endregion

        #region functions
        /// <summary>
        /// Liefert die angeforderte Konfiguration zurück.
        /// </summary>
        /// <param name="key">gibt die ConfigKey an welchen Wert man bekommen möchte.</param>
        /// <returns>Der ConfigValue für den entsprechenden ConfigKey wird zurückgegeben</returns>
        public static string GetApplicationConfig(string key)
        {
            // Returns null until Configuration has been assigned.
            if (Configuration == null)
                return null;
            try
            {
                // The first section of the applicationSettings group is cached on first use and
                // never re-read. Assigning a different Configuration later keeps using the old
                // section.
                if (_settingsSection == null)
                    _settingsSection = (ClientSettingsSection)Configuration.GetSectionGroup("applicationSettings").Sections[0];

                // Any failure here, such as a missing section, key or value, ends in the catch
                // below. Callers therefore get null instead of an exception.
                return _settingsSection.Settings.Get(key).Value.ValueXml.InnerText;
            }
            catch (Exception e)
            {
                Log.Error("Key: '" + key + "' nicht gefunden", e);
            }
            return null;
        }

        /// <summary>
        /// Default value that can be overridden at runtime. It is a separate literal from
        /// Const.VelvodorServiceUrl, so changing one does not change the other.
        /// </summary>
        private static string _activationService = @"https://service.example/CustomerService/UploadService.svc";
        /// <summary>
        /// Hours, minutes, seconds: two minutes.
        /// </summary>
        private static TimeSpan _csSendTimeout = new TimeSpan(0, 2, 0);
        #endregion Functions

        #region properties

        /// <summary>
        /// Gibt den Pfad für Dateien an (e.g. fb,css,vs,)
        /// </summary>
        public static string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                // Assigning the path creates the directory at once, so an empty or invalid value
                // throws here rather than on first use. The other path setters behave the same
                // way.
                if (!Directory.Exists(_filePath))
                    Directory.CreateDirectory(_filePath);

                    
            }
        }

        /// <summary>
        /// Gibt den Pfad für .vls Dateien an, kann vom allgemeinen Filepath abweichen.
        /// </summary>
        public static string SchemaPath
        {
            get { return _schemaPath; }
            set
            {
                _schemaPath = value;
                if(!Directory.Exists(_schemaPath))
                    Directory.CreateDirectory(_schemaPath);
            }
        }


        /// <summary>
        /// Gibt den Pfad für .vlfb Dateien an, kann vom allgemeinen Filepath abweichen.
        /// </summary>
        public static string FunctionblockPath
        {
            get { return _functionblockPath; }
            set 
            {  
                _functionblockPath = value;
                if(!Directory.Exists(_functionblockPath))
                    Directory.CreateDirectory(_functionblockPath);
            }
        }

        /// <summary>
        /// Gibt den Pfad für .vcss Dateien an, kann vom allgemeinen Filepath abweichen.
        /// </summary>
        public static string ControlSystemPath
        {
            get { return _controlsystemPath; }
            set
            {
                _controlsystemPath = value;
                if(!Directory.Exists(_controlsystemPath))
                    Directory.CreateDirectory(_controlsystemPath);
            }
        }

        /// <summary>
        /// Gibt den Pfad für private Konfigurationsdateien können.
        /// </summary>
        public static string PrivateConfigPath
        {
            get 
            {
                // Built on first read and kept. The constant begins with a backslash, so it is
                // joined by plain concatenation; Path.Combine would treat it as rooted and drop
                // the LocalApplicationData part.
                if (string.IsNullOrEmpty(_privateConfigPath))
                    _privateConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Const.PrivateConfigFileName;
                return _privateConfigPath;
            }
        }

        /// <summary>
        /// Gibt den Pfad für .vvs Dateien an, kann vom allgemeinen Filepath abweichen.
        /// </summary>
        public static string VisualizationPath
        {
            get { return _visualizationPath; }
            set
            {
                _visualizationPath = value;
                if (System.IO.Directory.Exists(_visualizationPath) == false)
                {
                    System.IO.Directory.CreateDirectory(_visualizationPath);
                }
            }
        }

        /// <summary>
        /// Backup-Pfad
        /// </summary>
        public static string BackupPath
        {
            get { return _backupPath; }
            set
            {
                _backupPath = value;
                if (!System.IO.Directory.Exists(_backupPath))
                {
                    System.IO.Directory.CreateDirectory(_backupPath);
                }
            }
        }
        /// <summary>
        /// Wenn gesetzt sind neu erstellte Funktionsblockinstanzen mit jeweils der gleichen Anzahl an Linien bzw. Spalten.
        /// Dadurch bleibt bei Vergrößerung des Funktionsblocks das Aussehen der bestehenden Verlinkung erhalten wodurch 
        /// der Überblick bei größeren Verlinkungen gewahrt werden kann
        /// </summary>
        public static bool GridLineFixedLD { get { return _gridLineFixedLd; } set { _gridLineFixedLd = value; } }
        /// <summary>
        /// Wenn gesetzt ist wird ein neuer Funktionsblock immer mit der gleichen Linien bzw. Spalten Anzahl wie zuvor anegelegt
        /// </summary>
        public static bool GridLineFixedVD { get { return _gridLineFixedVd; } set { _gridLineFixedVd = value; } }
        /// <summary>
        /// Wenn gesetzt, ermöglicht dieses Flag die Bearbeitung aller Funktions- und Steuerungssystemen
        /// die in Assemble berücksichtigt und die in der globale XML-Datei vorhanden sind.
        /// Wenn dieses Flag nicht gesetzt ist, werden nur aktivierten Funktions- und Steuersystemen in Assemble bearbeitet.
        /// </summary>
        public static bool FullModus { get { return _fullModus; } set { _fullModus = value; } }
        /// <summary>
        /// Wenn gesetzt kann Assemble nur Steuerungssystemen und deren Funktionsblöcke öffnen die mit der Option LANRERO markiert sind.
        /// </summary>
        public static bool LANRERO { get { return _lanrero; } set { _lanrero = value; } }

        /// <summary>
        /// Zeigt beim Schließen von Dialogfenstern einen Vorschautext an.
        /// </summary>
        public static bool Preview { get { return _Preview; } set { _Preview = value; } }

        /// <summary>
        /// Intervall für das AutoSave-Feature. 0 deaktiviert die automatische Speicherung.
        /// </summary>
        public static int AutoSaveMinutes { get { return _AutoSaveMinutes; } set { _AutoSaveMinutes = value; } }

        /// <summary>
        /// Gibt an ob die Connecotor anstatt die Verbindungslinien gezeichnet werden sollen
        /// </summary>
        public static bool ShowConnectors { get { return _ShowConnectors; } set { _ShowConnectors = value; } }

        /// <summary>
        /// Gibt die Adresse des Aktivierungsservices an.
        /// </summary>
        public static string ActivationService { get { return _activationService; } set { _activationService = value; } }


        /// <summary>
        /// Gibt den Timeout für Systemübertragungen an.
        /// </summary>
        public static TimeSpan CustomerServiceSendTimeout { get { return _csSendTimeout; } set { _csSendTimeout = value; } }

        private static string _homeDirectory;
        /// <summary>
        /// Das aktuelle Arbeitsverzeichnis der Engineeringsoftware.
        /// </summary>
        public static string HomeDirectory
        {
            get { return _homeDirectory; }
            set { _homeDirectory = value; }
        }
        private static PrivateConfiguration _privateConfig = new PrivateConfiguration();
        public static PrivateConfiguration PrivateConfig
        {
            get { return _privateConfig; }
            set { _privateConfig = value; }
        }
        #endregion properties

        /// <summary>
        /// Overwrites any separately set schema, control system, function block, visualization and
        /// backup paths with FilePath, so set FilePath first. Each setter creates its directory.
        /// Example: FilePath "C:\Data" gives BackupPath "C:\Data\Backup".
        /// </summary>
        public static void RefreshPathes()
        {
            SchemaPath = FilePath;
            ControlSystemPath = FilePath;
            FunctionblockPath = FilePath;
            VisualizationPath = FilePath;
            BackupPath = System.IO.Path.Combine(FilePath, "Backup");
        }
    }

    /// <summary>
    /// Only the DataMember properties belong to the contract; HasCustomer is derived and not
    /// serialized.
    /// </summary>
    [DataContract]
    public class PrivateConfiguration
    {
        private string _customerID;
        [DataMember]
        public string CustomerID
        {
            get { return _customerID; }
            set { _customerID = value; }
        }
        private string _customerNumber;
        [DataMember]
        public string CustomerNumber
        {
            get { return _customerNumber; }
            set { _customerNumber = value; }
        }

        /// <summary>
        /// Only CustomerID decides this; CustomerNumber may still be empty.
        /// </summary>
        public bool HasCustomer
        {
            get
            {
                if (string.IsNullOrEmpty(CustomerID))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Private Konfigurationsdateien speichern.
        /// </summary>
        /// <param name="filename">Gibt den Dateinamen an der privaten Konfigurationsdateien</param>
        public void Save(string filename)
        {
            // StreamWriter does not create missing folders, so the folder is created first.
            string dir = Path.GetDirectoryName(filename);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // An existing file is overwritten, not appended to.
            using (StreamWriter sw = new StreamWriter(filename))
            {
                // Each value is encrypted as its own line behind a two-letter tag. Load identifies
                // lines by tag, so their order in the file does not matter. A null value is
                // written as the bare tag.
                sw.WriteLine(Encrypt.EncryptTripleDes("ID" + CustomerID));
                sw.WriteLine(Encrypt.EncryptTripleDes("NO" + CustomerNumber));
            }
        }
        /// <summary>
        /// Gibt den Dateinamen an der privaten Konfigurationsdateien.
        /// </summary>
        public void Load(string filename)
        {
            // A missing file leaves the current values unchanged.
            if (!File.Exists(filename))
                return;

            using (StreamReader sr = new StreamReader(filename))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string decLine = Encrypt.DecryptTripleDes(line);
                    // Lines with other tags are ignored. When a tag appears more than once, the
                    // last line wins.
                    if (decLine.StartsWith("ID"))
                        CustomerID = decLine.Substring(3);
                    else if (decLine.StartsWith("NO"))
                        CustomerNumber = decLine.Substring(3);
                }
            }
        }
    }
}
