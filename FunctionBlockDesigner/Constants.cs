/*
 * Shared compile-time values: the application name, file and directory names, unit conversion
 * factors, address IDs used when building pin addresses, communication timeouts and user message
 * text.
 */
namespace FunctionBlockDesigner
{
    public class Constants
    {
        /// <summary>
        /// Constants to help with pixel/inch conversion
        /// </summary>
        public const int WPF_Dpi = 96;
        /// <summary>
        /// Millimetres become WPF pixels by dividing by 25.4 and multiplying by 96, so 25.4 mm
        /// gives 96 px.
        /// </summary>
        public const double MM_perInch = 25.4;
        public const string AppName = "EZ Block Builder";

        public const string EZBBPartNumber = "2104003-003";
        public const string AppTypesFilename = "AppTypes.xml";
        public const string UserGuideHelpFilename = "UserGuide.chm";
        public const string OutputName = "Output";
        public const string ConfigurationFileDirectory = "Configurations";
        public const string AliasListFileDirectory = "AliasLists";
        public const string ProfileDirectory = "Profiles";
        public const string ComplexFunctionTemplateDirectory = "Templates";

        public const char FBCharSeparator = ':';
        public const string Block = "Block";

        public const int MaxG4StringLength = 65;
        /// <summary>
        /// The variable block writes this value into its output pin's AppID.
        /// </summary>
        public const int OperationsAppID = 0x12;
        public const int SpareAppID = 0xff;
        public const int CapacityArray = 0xff;

        public const uint ConnectionFailureProgessCode = 9999;
        /// <summary>
        /// The timeouts are in milliseconds: 10000 is ten seconds.
        /// </summary>
        public const int ConnectTimeoutMS = 10000;
        public const int ReadTimeoutMS = 10000;
        public const int WriteTimeoutMS = 10000;

        public const string IncompatiblePinMessage = "The selected pin is incompatible with the targeted pin.";
    }
}
