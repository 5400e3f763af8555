using System;
using System.Windows;

namespace Lorralor.Assemble.ViewModel.Common
{
    /// <summary>
    /// Global Constants
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// Index in ResourceDictionaries for global app resources.
        /// </summary>
        public const int ApplicationResourceDictionary = 0;

        /// <summary>
        /// Index in ResourceDictionaries for app style.
        /// </summary>
        public const int ApplicationStyleDictionary = 1;

        /// <summary>
        /// Dateifilter für Assemble Dateien
        /// </summary>
        public const string SchemaFileFilter = "Template Files (*.vls)|*.vls";
        /// <summary>
        /// Dateifilter für Assemble Dateien
        /// </summary>
        public const string FunctionblockFileFilter = "Functionblock Files (*.vlfb)|*.vlfb";
        /// <summary>
        /// Dateifilter für Assemble Dateien
        /// </summary>
        public const string ControlSystemFileFilter = "Control System Files (*.vcss)|*.vcss";

        /// <summary>
        /// Dateifilter für Assemble Dateien
        /// </summary>
        public const string VisualizationFileFilter = "Visualization Files (*.vvs)|*.vvs|Multi Visualization Config (*.vmvc)|*.vmvc";

        /// <summary>
        /// Dateifilter für Assemble Dateien
        /// </summary>
        public const string VisualizationMultiFileFilter = "Multi Visualization Config (*.vmvc)|*.vmvc";

        /// <summary>
        /// Filters use the file dialog format "description|pattern", with pairs also separated by
        /// "|". An odd number of segments makes the filter invalid.
        /// </summary>
        public const string OblerioDaliConfigFileFilter = "Oblerio Dali Konfig (*.csv)|*.csv";

        public const string DaliConfigFileFilter = "Lunatone Dali Konfig (*.csv)|*.csv";

        public const string Ets5KnxConfigFileFilter = "ETS Export XML (*.xml)|*.xml";

        public const string NetworkPortFileFilter = "Network-Port Export (*.csv)|*.csv";

        /// <summary>
        /// Erweiterung der Visualisierungsdateien
        /// </summary>
        public const string VisualizationFileExtension = ".vvs";
        /// <summary>
        /// Must match the pattern in VisualizationMultiFileFilter and the second pair of
        /// VisualizationFileFilter.
        /// </summary>
        public const string MultiVisualizationConfigFileExtension = ".vmvc";

        /// <summary>
        /// Dateifilter für Assemble Dateien
        /// </summary>
        public const string OverviewFileFilter = "Overview Files (*.vwos)|*.vwos";
        /// <summary>
        /// Extension der Assembledateien
        /// </summary>
        public const string OverviewFileExtension = ".vwos";


        /// <summary>
        /// Extension der XML-Dateien
        /// </summary>
        public const string SchemaFileExtension = ".vls";
        /// <summary>
        /// Extension der XML-Dateien
        /// </summary>
        public const string ControlSystemFileExtension = ".vcss";
        /// <summary>
        /// Extension der XML-Dateien
        /// </summary>
        public const string FunctionblockFileExtension = ".vlfb";



        /// <summary>
        /// Der Ablageort für private Konfigurationsdateien (vapc.db) 
        /// </summary>
        public const string PrivateConfigFileName = @"\Velvodor Solutions GmbH\Assemble\vapc.db";

        /// <summary>
        /// Alternative locations with the same file name. Like PrivateConfigFileName, each starts
        /// with a backslash so it can be appended to a folder path.
        /// </summary>
        public const string OblerioPrivateConfigFileName = @"\OBLERIO\WAGObuilding\vapc.db";
        public const string MecPrivateConfigFileName = @"\MEC\mArchitect\vapc.db";

        /// <summary>
        /// Same address as the default of Config.ActivationService, kept as a separate literal.
        /// </summary>
        public const string VelvodorServiceUrl = @"https://service.example/CustomerService/UploadService.svc";
       
        /// <summary>
        /// Property des ListValue für die Auswahl
        /// </summary>
        public const string ListValuePath = "Key";

        /// <summary>
        /// Anzuzeigende Property des ListValue für die Anzeige
        /// </summary>
        public const string ListDisplayMemberPath = "Value";

        /// <summary>
        /// Interner Wert für die Auswahl in den Listen = null
        /// </summary>
        public const string NoneValuePathString = "None";

        /// <summary>
        /// Erweiterung des für Nachrichtentext auszuschließenden Zeichens
        /// </summary>
        public const char MessageTextDelimiter = '^';

        public const string DefaultIP = "10.1.1.2";

        public const string RS485 = "RS485";

        /// <summary>
        /// Char and string forms of the same separator; change TabSplit and TabSplitString
        /// together.
        /// </summary>
        public const char TabSplit = ';';

        public const string TabSplitString = ";";

        public const string NullText = "-";

    }

    /// <summary>
    /// Values are numbered implicitly from 0, and None is the default value. If the value is stored
    /// as a number, reordering or inserting members changes the meaning of stored data.
    /// </summary>
    public enum MicroStorageMode
    {
        None,
        SingleEdition,
        MultiEdition,
        NereusEdition
    }
}
