using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace BBCMicroLibrary
{
    public static class BBCUtils
    {
        // Constants for user messaging
        //---------------------------------------------------------------------
        public static readonly ConsoleColor lineNumberColour = ConsoleColor.Green;
        public static readonly ConsoleColor dataLineColour = ConsoleColor.Blue;
        public static readonly ConsoleColor remColour = ConsoleColor.Yellow;
        public static readonly ConsoleColor quoteColour = ConsoleColor.Magenta;
        public static readonly ConsoleColor regularCharacterColour = ConsoleColor.White;
        public static readonly ConsoleColor keywordColour = ConsoleColor.Cyan;
        public static readonly ConsoleColor exportDetailColour = ConsoleColor.Cyan;
        public static readonly ConsoleColor searchDetailColour = ConsoleColor.Magenta;
        public static readonly ConsoleColor directoryDetailColour = ConsoleColor.DarkGreen;
        public static readonly ConsoleColor exclusionDetailColour = ConsoleColor.Blue;
        public static readonly ConsoleColor informationalColour = ConsoleColor.DarkGray;
        public static readonly ConsoleColor escapedCharacterColour = ConsoleColor.DarkRed;
        public static readonly ConsoleColor highlightColour = ConsoleColor.White;
        public static readonly ConsoleColor helpKeywordDetailColour = ConsoleColor.Cyan;
        public static readonly ConsoleColor exceptionDetailColour = ConsoleColor.Red;

        // Variables For User Interaction and Output
        //---------------------------------------------------------------------
        private struct ColorMappingEntry
        {
            public ConsoleColor colourValueForConsole;
            public string colourName;
            public ColorMappingEntry(ConsoleColor colourForConsole, string htmlName)
            {
                colourValueForConsole = colourForConsole;
                colourName = htmlName;
            }
        }

        // Static variables for use throughout this class
        //---------------------------------------------------------------------
        private static readonly ConsoleColor savedConsoleColor = Console.ForegroundColor;
        private static bool outputRedirectedToTextFile = false;
        private static FileFormat currentOutputFileFormat = FileFormat.PlainText;
        private static string currentlyOpenOutputFile = "";
        private static readonly Encoding savedEncoding = Console.OutputEncoding;
        private static ConsoleColor currentForegroundColour = Console.ForegroundColor;
        private static bool colorTagIsOpen = false;
        private static StringBuilder nextStringForOutput = new StringBuilder();
        private static string currentInputFile = "";
        private static string currentInputXofNFile = "";
        private static bool ctrlCPressed = false;
        private static bool colourMapPopulated = false;
        private static readonly Dictionary<ConsoleColor, string> consoleToHtmlColorMap = new Dictionary<ConsoleColor, string>();
        private static readonly Dictionary<ConsoleColor, string> consoleToBBCodeColorMap = new Dictionary<ConsoleColor, string>();

        // Console color to HTML color mappings
        private static readonly ColorMappingEntry[] htmlColorArray =
        [
            new ColorMappingEntry(ConsoleColor.Black, "Black"),
            new ColorMappingEntry(ConsoleColor.Blue, "DeepSkyBlue"),
            new ColorMappingEntry(ConsoleColor.Cyan, "Cyan"),
            new ColorMappingEntry(ConsoleColor.DarkBlue, "Blue"),
            new ColorMappingEntry(ConsoleColor.DarkCyan, "DarkCyan"),
            new ColorMappingEntry(ConsoleColor.DarkGray, "DarkGray"),
            new ColorMappingEntry(ConsoleColor.DarkGreen, "DarkGreen"),
            new ColorMappingEntry(ConsoleColor.DarkMagenta, "DarkMagenta"),
            new ColorMappingEntry(ConsoleColor.DarkRed, "DarkRed"),
            new ColorMappingEntry(ConsoleColor.DarkYellow, "DarkYellow"),
            new ColorMappingEntry(ConsoleColor.Gray, "LightGray"),
            new ColorMappingEntry(ConsoleColor.Green, "LimeGreen"),
            new ColorMappingEntry(ConsoleColor.Magenta, "Magenta"),
            new ColorMappingEntry(ConsoleColor.Red, "Red"),
            new ColorMappingEntry(ConsoleColor.White, "White"),
            new ColorMappingEntry(ConsoleColor.Yellow, "Yellow")
        ];

        // Console color to BBCode color mappings
        // Note Codexify does not support white for plain characters so on any tag white is converted to black (and black text is invisible against a dark BBCode background)
        private static readonly ColorMappingEntry[] bbcodeColorArray =
        [
            new ColorMappingEntry(ConsoleColor.Black, "Black"),
            new ColorMappingEntry(ConsoleColor.Blue, "DeepSkyBlue"),
            new ColorMappingEntry(ConsoleColor.Cyan, "DarkCyan"),
            new ColorMappingEntry(ConsoleColor.DarkBlue, "Blue"),
            new ColorMappingEntry(ConsoleColor.DarkCyan, "DarkCyan"),
            new ColorMappingEntry(ConsoleColor.DarkGray, "DarkGray"),
            new ColorMappingEntry(ConsoleColor.DarkGreen, "DarkGreen"),
            new ColorMappingEntry(ConsoleColor.DarkMagenta, "DarkMagenta"),
            new ColorMappingEntry(ConsoleColor.DarkRed, "DarkRed"),
            new ColorMappingEntry(ConsoleColor.DarkYellow, "DarkYellow"),
            new ColorMappingEntry(ConsoleColor.Gray, "LightGray"),
	        new ColorMappingEntry(ConsoleColor.Green, "LimeGreen"),
            new ColorMappingEntry(ConsoleColor.Magenta, "Magenta"),
            new ColorMappingEntry(ConsoleColor.Red, "Red"),
            new ColorMappingEntry(ConsoleColor.White, "Black"),
            new ColorMappingEntry(ConsoleColor.Yellow, "Orange")
        ];

        // Variables For Processing
        //---------------------------------------------------------------------
        // Tokens that start a loop, used to determine indent, less so for 0x8d that should be followed by a GOTO line number and three bytes
        private static readonly byte[] loopStartCodePairs = [0xf5, 0x00, 0xe3, 0x00, 0xc8, 0x00, 0xc7, 0x00];
        // Tokens that end a loop, used to determine indent, less so for 0x10 and 0x08 which are EXIT FOR/REPEAT & and ON ERROR OFF/LOCAL ERROR OFF which are standalone
        private static readonly byte[] loopEndCodePairs = [0xfd, 0x00, 0xed, 0x00, 0xcb, 0x00, 0x10, 0x00, 0xce, 0x00];

        // Define some constants
        //---------------------------------------------------------------------
        public const int BytesPerSector = 256;
        public const int SectorsPerTrack = 10;

        // BBC Basic token keywords
        //---------------------------------------------------------------------

        private static readonly TokenEntry[] tokenList =
        [
            new TokenEntry(0x95, 0x00, 0x00, "ABS"), new TokenEntry(0x94, 0x00, 0x00, "ACS"),  new TokenEntry(0x96, 0x00, 0x00, "ADVAL"), new TokenEntry(0x80, 0x00, 0x00, "AND"),  new TokenEntry(0xc7, 0x8e, 0x00, "APPEND"), new TokenEntry(0x97, 0x00, 0x00, "ASC"),  new TokenEntry(0x98, 0x00, 0x00, "ASN"), new TokenEntry(0x99, 0x00, 0x00, "ATN"),
            new TokenEntry(0xc7, 0x8f, 0x00, "AUTO"), new TokenEntry(0xc6, 0x8F, 0x00, "BEAT"), new TokenEntry(0xc8, 0x9e, 0x00, "BEATS"), new TokenEntry(0x9a, 0x00, 0x00, "BGET"), new TokenEntry(0xd5, 0x00, 0x00, "BPUT"), new TokenEntry(0x0F, 0x00, 0x00, "BY"),   new TokenEntry(0x42, 0x59, 00, "BY"), new TokenEntry(0xd6, 0x00, 0x00, "CALL"),
            new TokenEntry(0xc8, 0x00, 0x00, "CASE"), new TokenEntry(0xc8, 0x8e, 0x00, "CASE"), new TokenEntry(0xd7, 0x00, 0x00, "CHAIN"), new TokenEntry(0xbd, 0x00, 0x00, "CHR$"), new TokenEntry(0x01, 0x00, 0x00, "CIRCLE"), new TokenEntry(0xc8, 0x8f, 0x00, "CIRCLE"), new TokenEntry(0xd8, 0x00, 0x00, "CLEAR"), new TokenEntry(0xda, 0x00, 0x00, "CLG"),
            new TokenEntry(0xd9, 0x00, 0x00, "CLOSE"), new TokenEntry(0xdb, 0x00, 0x00, "CLS"),  new TokenEntry(0xfb, 0x00, 0x00, "COLOUR"), new TokenEntry(0x9b, 0x00, 0x00, "COS"), new TokenEntry(0x9c, 0x00, 0x00, "COUNT"), new TokenEntry(0xc7, 0x90, 0x00, "CRUNCH"), new TokenEntry(0xdc, 0x00, 0x00, "DATA"), new TokenEntry(0xdd, 0x00, 0x00, "DEF"),
            new TokenEntry(0x9d, 0x00, 0x00, "DEG"),  new TokenEntry(0xc7, 0x91, 0x00, "DELETE"), new TokenEntry(0xde, 0x00, 0x00, "DIM"),    new TokenEntry(0x81, 0x00, 0x00, "DIV"), new TokenEntry(0xdf, 0x00, 0x00, "DRAW"), new TokenEntry(0xc7, 0x92, 0x00, "EDIT"), new TokenEntry(0xc7, 0x92, 0x4f, "EDITO"), new TokenEntry(0x02, 0x00, 0x00, "ELLIPSE"),
            new TokenEntry(0xc8, 0x9d, 0x00, "ELLIPSE"), new TokenEntry(0x8b, 0x00, 0x00, "ELSE"), new TokenEntry(0xe0, 0x00, 0x00, "END"), new TokenEntry(0xcb, 0x00, 0x00, "ENDCASE"), new TokenEntry(0xcd, 0x00, 0x00, "ENDIF"), new TokenEntry(0xe1, 0x00, 0x00, "ENDPROC"), new TokenEntry(0xe2, 0x00, 0x00, "ENVELOPE"), new TokenEntry(0xce, 0x00, 0x00, "ENDWHILE"),
            new TokenEntry(0xc5, 0x00, 0x00, "EOF"), new TokenEntry(0x82, 0x00, 0x00, "EOR"), new TokenEntry(0x9e, 0x00, 0x00, "ERL"), new TokenEntry(0x9f, 0x00, 0x00, "ERR"), new TokenEntry(0x85, 0x00, 0x00, "ERROR"), new TokenEntry(0xa0, 0x00, 0x00, "EVAL"), new TokenEntry(0xa1, 0x00, 0x00, "EXP"), new TokenEntry(0xa2, 0x00, 0x00, "EXT"),
            new TokenEntry(0x10, 0x00, 0x00, "EXIT"), new TokenEntry(0xa3, 0x00, 0x00, "FALSE"), new TokenEntry(0x03, 0x00, 0x00, "FILL"), new TokenEntry(0xc8, 0x90, 0x00, "FILL"),
            new TokenEntry(0xa4, 0x00, 0x00, "FN"), new TokenEntry(0xe3, 0x00, 0x00, "FOR"),
            new TokenEntry(0xe6, 0x00, 0x00, "GCOL"), new TokenEntry(0xa5, 0x00, 0x00, "GET"), new TokenEntry(0xbe, 0x00, 0x00, "GET$"), new TokenEntry(0xe4, 0x00, 0x00, "GOSUB"), new TokenEntry(0xe5, 0x00, 0x00, "GOTO"),
            new TokenEntry(0xc7, 0x93, 0x00, "HELP"), new TokenEntry(0xd3, 0x00, 0x00, "HIMEM"), new TokenEntry(0x93, 0x00, 0x00, "HIMEM"),
            new TokenEntry(0xe7, 0x00, 0x00, "IF"), new TokenEntry(0xa6, 0x00, 0x00, "INKEY"), new TokenEntry(0xbf, 0x00, 0x00, "INKEY$"), new TokenEntry(0xe8, 0x00, 0x00, "INPUT"), new TokenEntry(0x0C, 0x00, 0x00, "INSTALL"), new TokenEntry(0xc8, 0x9a, 0x00, "INSTALL"), new TokenEntry(0xa7, 0x00, 0x00, "INSTR("), new TokenEntry(0xa8, 0x00, 0x00, "INT"),
            new TokenEntry(0xc0, 0x00, 0x00, "LEFT$("), new TokenEntry(0xa9, 0x00, 0x00, "LEN"), new TokenEntry(0xe9, 0x00, 0x00, "LET"), new TokenEntry(0xc8, 0x9b, 0x00, "LIBRARY"), new TokenEntry(0x86, 0x00, 0x00, "LINE"),
            new TokenEntry(0xc9, 0x00, 0x00, "LIST"), new TokenEntry(0xc9, 0x4f, 0x00, "LISTO"), new TokenEntry(0xaa, 0x00, 0x00, "LN"), new TokenEntry(0xc7, 0x95, 0x00, "LOAD"), new TokenEntry(0xc8, 0x00, 0xff, "LOAD"), new TokenEntry(0xea, 0x00, 0x00, "LOCAL"), new TokenEntry(0xab, 0x00, 0x00, "LOG"), new TokenEntry(0xd2, 0x00, 0x00, "LOMEM"), new TokenEntry(0x92, 0x00, 0x00, "LOMEM"), new TokenEntry(0xc7, 0x96, 0x00, "LVAR"),
            new TokenEntry(0xc1, 0x00, 0x00, "MID$("), new TokenEntry(0x83, 0x00, 0x00, "MOD"), new TokenEntry(0xeb, 0x00, 0x00, "MODE"), new TokenEntry(0x04, 0x00, 0x00, "MOUSE"), new TokenEntry(0xc8, 0x97, 0x00, "MOUSE"), new TokenEntry(0xec, 0x00, 0x00, "MOVE"),
            new TokenEntry(0xc7, 0x97, 0x00, "NEW"), new TokenEntry(0xed, 0x00, 0x00, "NEXT"), new TokenEntry(0xac, 0x00, 0x00, "NOT"),
            new TokenEntry(0xca, 0x00, 0x00, "OF"), new TokenEntry(0x87, 0x00, 0x00, "OFF"), new TokenEntry(0xc7, 0x98, 0x00, "OLD"), new TokenEntry(0xee, 0x00, 0x00, "ON"), new TokenEntry(0x8e, 0x00, 0x00, "OPENIN"), new TokenEntry(0xae, 0x00, 0x00, "OPENOUT"), new TokenEntry(0xad, 0x00, 0x00, "OPENUP"), new TokenEntry(0x84, 0x00, 0x00, "OR"), new TokenEntry(0x05, 0x00, 0x00, "ORIGIN"), new TokenEntry(0xc8, 0x91, 0x00, "ORIGIN"), new TokenEntry(0xff, 0x00, 0x00, "OSCLI"), new TokenEntry(0xcc, 0x00, 0x00, "OTHERWISE"), new TokenEntry(0xc8, 0xa3, 00, "OVERLAY"),
            new TokenEntry(0xd0, 0x00, 0x00, "PAGE"), new TokenEntry(0x90, 0x00, 0x00, "PAGE"), new TokenEntry(0xaf, 0x00, 0x00, "PI"), new TokenEntry(0xf0, 0x00, 0x00, "PLOT"), new TokenEntry(0xc8, 0x92, 0x00, "POINT"), new TokenEntry(0xb0, 0x00, 0x00, "POINT("), new TokenEntry(0xb1, 0x00, 0x00, "POS"), new TokenEntry(0xf1, 0x00, 0x00, "PRINT"), new TokenEntry(0x0E, 0x00, 0x00, "PRIVATE"), new TokenEntry(0xf2, 0x00, 0x00, "PROC"), new TokenEntry(0xcf, 0x00, 0x00, "PTR"), new TokenEntry(0x8f, 0x00, 0x00, "PTR"),
            new TokenEntry(0x06, 0x00, 0x00, "QUIT"), new TokenEntry(0xc8, 0x98, 0x00, "QUIT"),
            new TokenEntry(0xf3, 0x00, 0x00, "READ"), new TokenEntry(0x07, 0x00, 0x00, "RECTANGLE"), new TokenEntry(0xc8, 0x93, 0x00, "RECTANGLE"), new TokenEntry(0xf4, 0x00, 0x00, "REM"), new TokenEntry(0xc7, 0x99, 0x00, "RENUMBER"), new TokenEntry(0xf5, 0x00, 0x00, "REPEAT"), new TokenEntry(0xf6, 0x00, 0x00, "REPORT"), new TokenEntry(0xf6, 0x24, 0x00, "REPORT$"), new TokenEntry(0xf7, 0x00, 0x00, "RESTORE"), new TokenEntry(0xf8, 0x00, 0x00, "RETURN"), new TokenEntry(0xc2, 0x00, 0x00, "RIGHT$("), new TokenEntry(0xb3, 0x00, 0x00, "RND"), new TokenEntry(0xf9, 0x00, 0x00, "RUN"), new TokenEntry(0xc7, 0x9a, 0x00, "SAVE"), new TokenEntry(0xb4, 0x00, 0x00, "SGN"), new TokenEntry(0xb5, 0x00, 0x00, "SIN"), new TokenEntry(0xd4, 0x00, 0x00, "SOUND"), new TokenEntry(0x89, 0x00, 0x00, "SPC"), new TokenEntry(0xb6, 0x00, 0x00, "SQR"), new TokenEntry(0x88, 0x00, 0x00, "STEP"), new TokenEntry(0xc8, 0xa2, 0x00, "STEREO"), new TokenEntry(0xfa, 0x00, 0x00, "STOP"), new TokenEntry(0xc3, 0x00, 0x00, "STR$"), new TokenEntry(0xc4, 0x00, 0x00, "STRING$("), new TokenEntry(0xc6, 0x00, 0x00, "SUM"), new TokenEntry(0x08, 0x00, 0x00, "SWAP"), new TokenEntry(0xc8, 0x94, 0x00, "SWAP"), new TokenEntry(0x09, 0x00, 0x00, "SYS"), new TokenEntry(0xc8, 0x99, 0x00, "SYS"),
            new TokenEntry(0x8a, 0x00, 0x00, "TAB("), new TokenEntry(0xb7, 0x00, 0x00, "TAN"), new TokenEntry(0xc8, 0x9f, 0x00, "TEMPO"), new TokenEntry(0xc7, 0x9b, 0x00, "TEXTLOAD"), new TokenEntry(0xc7,
  0x9c, 0x00, "TEXTSAVE"), new TokenEntry(0x8c, 0x00, 0x00, "THEN"), new TokenEntry(0xd1, 0x00, 0x00, "TIME"), new TokenEntry(0x91, 0x00, 0x00, "TIME"), new TokenEntry(0x0A, 0x00, 0x00, "TINT"), new TokenEntry(0xc8, 0x9c, 0x00, "TINT"), new TokenEntry(0xb8, 0x00, 0x00, "TO"), new TokenEntry(0xb8, 0x50, 0x00, "TOP"), new TokenEntry(0xfc, 0x00, 0x00, "TRACE"), new TokenEntry(0xb9, 0x00, 0x00, "TRUE"), new TokenEntry(0xc7, 0x9d, 0x00, "TWIN"), new TokenEntry(0xc7, 0x9e, 0x00, "TWINO"),
            new TokenEntry(0xfd, 0x00, 0x00, "UNTIL"), new TokenEntry(0xba, 0x00, 0x00, "USR"), new TokenEntry(0xbb, 0x00, 0x00, "VAL"), new TokenEntry(0xef, 0x00, 0x00, "VDU"), new TokenEntry(0xc8, 0xa1, 0x00, "VOICE"), new TokenEntry(0xc8, 0xa0, 0x00, "VOICES"), new TokenEntry(0xbc, 0x00, 0x00, "VPOS"),
            new TokenEntry(0x0B, 0x00, 0x00, "WAIT"), new TokenEntry(0xc8, 0x96, 0x00, "WAIT"), new TokenEntry(0xc9, 0x00, 0xff, "WHEN"), new TokenEntry(0xc7, 0x00, 0x00, "WHILE"), new TokenEntry(0xc8, 0x95, 0x00, "WHILE"), new TokenEntry(0xfe, 0x00, 0x00, "WIDTH")
        ];

        public struct TokenEntry
        {
            public byte token1;
            public byte token2;
            public byte token3;
            public string keyword;
            public TokenEntry(byte t1, byte t2, byte t3, string name)
            {
                token1 = t1;
                token2 = t2;
                token3 = t3;
                keyword = name;
            }
        }

        private static bool tokenMapPopulated = false;

        private static readonly Dictionary<Tuple<byte, byte, byte>, string> deTokenizeMap = new Dictionary<Tuple<byte, byte, byte>, string>();
        private static readonly Dictionary<string, Tuple<byte, byte, byte>> tokenizeMap = new Dictionary<string, Tuple<byte, byte, byte>>();

        // Static constructor to ensure the colour map is populated
        static BBCUtils()
        {
            // The static field initialisers run first, so the colour tables are already built when
            // this is called.
            if (!colourMapPopulated)
            {
                PopulateColourMap();
            }
        }

        public static void SwitchConsoleOutputToStderr()
        {
            // Flush any unwritten characters first
            FlushStringBuilder();
            // Redirect standard output stream to stderr
            // Note ldb, which is output-file format agnostic, checks the contents of outputRedirectedToTextFile to determine if the encoding of the hex dump is "code page 437" (when false) or
            // Unicode (when true), and did so to support writing to a text file, but it's usefulness as a debugging tool is really when writing to standard output
            Console.SetOut(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            currentOutputFileFormat = FileFormat.PlainText;
            currentlyOpenOutputFile = "";
            outputRedirectedToTextFile = false;
            colorTagIsOpen = false;
        }

        public static ConsoleColor SavedConsoleColour()
        {
            return savedConsoleColor;
        }

        public static bool OutputIsRedirectedToFile()
        {
            return outputRedirectedToTextFile;
        }

        public static bool OnlyContainsAllowedLetters(string allowedLetters, string stringToTest)
        {
            // allowedLetters is inserted into a character class as it is, so any regex
            // metacharacters in it keep their regex meaning.
            Regex capsOnly = new Regex(@"^[" + allowedLetters + "]*$");
            return capsOnly.IsMatch(stringToTest);
        }

        public delegate void ShowHelpDelegate();

        public static void CheckArgParseResultsAndSaveEnvironment(ArgumentValidity argParseResult, string errorMessageDetail, ShowHelpDelegate displayHelpMethod, bool suppressProcessExit = false)
        {
            if (argParseResult == ArgumentValidity.Invalid || argParseResult == ArgumentValidity.TooManyArguments)
            {
                // Display the help message
                displayHelpMethod();
                // Add any additional detail provided by the caller
                if (errorMessageDetail != "")
                {
                    WriteErrorLine(errorMessageDetail, helpKeywordDetailColour);
                }
                // Switch back from user-friendly encoding settings
                ExitAndRestoreEvironment("", FileFormat.PlainText, 160, suppressProcessExit);
            }
        }

        public static void ExitAndRestoreEvironment(string exitMessage, FileFormat outputFormat = FileFormat.PlainText, int exitCode = 0, bool suppressProcessExit = false)
        {
            // Write exitMessage output file as this means we can run tests on an output file and compare output to an expected result file,
            // and also it's neater to see that the run successfully completed in the output file. The caller controls this by setting a non-blank 
            // exitMessage and optionally providing the output format if the current output format is best for console rather than any file being used
            WriteStringNoBuffer(exitMessage + "\r\n", informationalColour, outputFormat);
            // When output is redirected to a text file...
            if (outputRedirectedToTextFile)
            {
                // ... for certain formats write the document closing tags 
                if (currentOutputFileFormat == FileFormat.HTML)
                {
                    WriteHtmlBodyEnd();
                }
                else if (currentOutputFileFormat == FileFormat.BBCode)
                {
                    WriteBBCodeBodyEnd();
                }
                // ... then flush and close the file
                Console.Out.Flush();
                // Redirect output now that we are about to exit the application
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                // Now also write the message do console so it's not just confined to the written file
                WriteStringNoBuffer(exitMessage + "\r\n", informationalColour, FileFormat.PlainText);
            }
            // Restore environment/encoding settings
            Console.ForegroundColor = savedConsoleColor;
            Console.OutputEncoding = savedEncoding;
            // When not running under the unit testing framework...
            if (!suppressProcessExit)
            {
                // ... allow the process to exit
                Environment.Exit(exitCode);
            }
        }

        public static FileCreationResult OpenOutputFileWithOverwriteChecking(bool promptIfExists, string outputFilePath, FileFormat outputFormat, string description, string message, FailureAction failureAction = FailureAction.Continue)
        {
            FileCreationResult openResult = OpenOutputFile(outputFilePath, outputFormat, description, promptIfExists, out char response);
            if (openResult == FileCreationResult.Failure || openResult == FileCreationResult.DoNotOverwrite)
            {
                WriteErrorLine(message, informationalColour);
                Console.OutputEncoding = savedEncoding;
                Console.ForegroundColor = savedConsoleColor;
                if (failureAction == FailureAction.Exit)
                {
                    // A failed or declined open exits with code 80, and this only happens when the
                    // caller asks for an exit.
                    Environment.Exit(80);
                }
            }
            return openResult;
        }

        public static FileFormat CurrentOutputFileFormat => currentOutputFileFormat;

        public static string CurrentlyOpenOutputFile => currentlyOpenOutputFile;

        public static FileCreationResult OpenOutputFile(string outputFilePath, FileFormat outputFormat, string description, bool prompt, out char response)
        {
            response = '\0';
            // If the caller hasn't provided an output file
            if ((outputFilePath == null) || (outputFilePath == ""))
            {
                // Stick with whatever the current output stream is writing to console or file,
                // at the moment each new call will overwrite the output file but may
                // change to support --append as an option at a later date
                SwitchConsoleOutputToStdout();
                return FileCreationResult.UsingConsole;
            }
            // If the caller has provided an output file, and we already have an output file that's the same name
            if (outputRedirectedToTextFile && currentlyOpenOutputFile.Equals(outputFilePath))
            {
                // Stick with the existing output file
                return FileCreationResult.NoConflict;
            }
            // Check if the file already exists, and optionally ask the user what
            // they want to do about it
            FileCreationResult creationResult = CheckForOvewriteAndReturnDecision(outputFilePath, description, prompt, ref response);
            if (creationResult == FileCreationResult.DoNotOverwrite)
            {
                return creationResult;
            }
            // Open the file
            try
            {
                // FileMode.Create truncates an existing file, so the overwrite decision has to
                // come first.
                FileStream filestream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                // The file is written as ASCII, so characters outside ASCII, such as the block and
                // replacement symbols, are written as '?'.
                StreamWriter streamwriter = new StreamWriter(filestream, Encoding.ASCII);
                // The file that output went to until now is closed, so its handle is released
                if (outputRedirectedToTextFile)
                {
                    Console.Out.Dispose();
                }
                Console.SetOut(streamwriter);
                streamwriter.AutoFlush = true;
                currentlyOpenOutputFile = outputFilePath;
                outputRedirectedToTextFile = true;
                // A Failure result here cannot come from the overwrite check, so only NoConflict
                // or an overwrite choice can remain at this point.
                creationResult = creationResult == FileCreationResult.Failure ? FileCreationResult.OverwriteExisting : creationResult;
                currentOutputFileFormat = outputFormat;
                // If we need to write HTML or BBCode headers, add them now
                if (currentOutputFileFormat == FileFormat.HTML)
                {
                    // The headers are written after redirection and after setting
                    // outputRedirectedToTextFile, because they only write when that flag is set.
                    WriteHtmlHeader(Path.GetFileNameWithoutExtension(outputFilePath));
                    WriteHtmlBodyStart();
                }
                else if (currentOutputFileFormat == FileFormat.BBCode)
                {
                    WriteBBCodeHeader(Path.GetFileNameWithoutExtension(outputFilePath));
                }
            }
            catch (Exception ex)
            {
                WriteErrorLine("Failed to open " + outputFilePath + ":\n" + ex.Message, exceptionDetailColour);
                // Record the failure
                creationResult = FileCreationResult.Failure;
            }
            return creationResult;
        }

        public static FileCreationResult CheckForOvewriteAndReturnDecision(string outputFilePath, string description, bool prompt, ref char response, char responseOverride = '\0', bool forceEscape = false)
        {
            // Establish the result we will return for the case that the file doesn't already exist and we aren't
            // overwriting it
            FileCreationResult creationResult = FileCreationResult.NoConflict;
            if (File.Exists(outputFilePath))
            {
                if (prompt)
                {
                    WriteErrorLine(description + " already exists: " + outputFilePath, informationalColour);
                    WriteErrorString("Do you want to overwrite the existing file? (", informationalColour);
                    WriteErrorString("Y", highlightColour);
                    WriteErrorString("es/", informationalColour);
                    WriteErrorString("N", highlightColour);
                    WriteErrorString("o/", informationalColour);
                    WriteErrorString("A", highlightColour);
                    WriteErrorString("ll) : ", informationalColour);
                    // Keys typed ahead of time are discarded, so an earlier keystroke cannot
                    // answer this prompt.
                    while (responseOverride == '\0' && Console.KeyAvailable)
                    {
                        Console.ReadKey(true);
                    }
                    char[] possibleValues = ['Y', 'N', 'A'];
                    ConsoleKey[] possibleKeys = [ConsoleKey.Y, ConsoleKey.N, ConsoleKey.A];
                    // A responseOverride of Y, N or A stands in for the key press, so tests run
                    // without a console. Any other non-zero override never leaves the loop.
                    int responseFromCallerAsEnum = Array.IndexOf(possibleValues, responseOverride);
                    ConsoleKeyInfo keyPressed = (responseFromCallerAsEnum >= 0) ? new ConsoleKeyInfo(possibleValues[responseFromCallerAsEnum], possibleKeys[responseFromCallerAsEnum], shift: false, alt: false, control: false) : new ConsoleKeyInfo();
                    do
                    {
                        keyPressed = (responseOverride == '\0') ? Console.ReadKey(true) : keyPressed;
                        response = Char.ToUpper(keyPressed.KeyChar);
                    }
                    while (!possibleValues.Contains(response) && keyPressed.Key != ConsoleKey.Escape);
                    // Escape or forceEscape calls the exit routine. When forceEscape is set, the
                    // process does not exit and the code carries on with DoNotOverwrite.
                    if (keyPressed.Key == ConsoleKey.Escape || forceEscape)
                    {
                        // Record that the file was not overwritten, useful if we're in a loop and the instructions
                        // are to keep asking... but escape was pressed, down the line verbose output might want to
                        // record the fact that the file used by a previous activity is not there
                        creationResult = FileCreationResult.DoNotOverwrite;
                        // Trigger a controlled exit
                        ExitAndRestoreEvironment("\nEscape pressed", FileFormat.PlainText, 0, forceEscape);
                    }
                    WriteErrorLine(response.ToString(), highlightColour);
                    // Escape falls through to this point as well and keeps the DoNotOverwrite
                    // result.
                    if ((response != 'Y') && (response != 'A'))
                    {
                        // Record that the file was not overwritten, useful if we're in a loop and the instructions
                        // are to keep asking
                        creationResult = FileCreationResult.DoNotOverwrite;
                    }
                    else
                    {
                        // Record the specific reason the file is being overwritten in the return value,
                        // handing to the caller means that if the caller stores this value
                        // it will be possible to decide on further actions if there are several things to
                        // create, and the command-line parameters include overwrite-all keys
                        if (response == 'Y')
                        {
                            creationResult = FileCreationResult.OverwriteExisting;
                        }
                        else if (response == 'A')
                        {
                            creationResult = FileCreationResult.OverwriteAll;
                        }
                    }
                }
                else
                {
                    WriteErrorLine(description + " overwriting " + outputFilePath, informationalColour);
                    creationResult = FileCreationResult.OverwriteAll;
                }
            }
            return creationResult;
        }

        public static bool StartBrowserWithFileList(List<string> fileList, bool startMinimized = false)
        {
            bool browserStarted = false;
            int filesInList = fileList.Count;
            // More than 64 files are refused, which keeps the cmd command line within bounds.
            if (filesInList > 64)
            {
                WriteErrorLine("Too many files to open in browser.", informationalColour);
            }
            else if (filesInList > 0)
            {
                string fileListForBrowser = "";
                foreach (string fileString in fileList)
                {
                    // Each path is quoted so that paths with spaces stay a single argument.
                    fileListForBrowser += " " + "\"" + fileString + "\"";
                }
                try
                {
                    // Microsoft Edge seems not to mind if any file list arguments have forward or back slashes,
                    // but under a command shell back slashes are needed
                    string argumentList = "/c start msedge --new-window " + (startMinimized ? "--start-minimized " : "") + fileListForBrowser;
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "cmd";
                    psi.Arguments = argumentList;
                    WriteErrorLine("\nOpening " + filesInList + " output file" + (filesInList == 1 ? "" : "s") + " in browser", informationalColour);
                    Process.Start(psi);
                    browserStarted = true;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                WriteErrorLine("\nNo output files were created so the browser will not be launched", informationalColour);
            }
            return browserStarted;
        }

        public static void SwitchConsoleOutputToStdout()
        {
            // Flush any unwritten characters first
            FlushStringBuilder();
            // Redirect standard output stream to standard output
            // Note ldb, which is output-file format agnostic, checks the contents of outputRedirectedToTextFile to determine if the encoding of the hex dump is "code page 437" (when false) or
            // Unicode (when true), and did so to support writing to a text file, but it's usefulness as a debugging tool is really when writing to standard output
            // The output file, if any, is closed, so its handle is released
            if (outputRedirectedToTextFile)
            {
                Console.Out.Dispose();
            }
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            currentOutputFileFormat = FileFormat.PlainText;
            // Console output is switched to UTF-8 so the block and control-picture glyphs show up.
            Console.OutputEncoding = Encoding.UTF8;
            currentlyOpenOutputFile = "";
            outputRedirectedToTextFile = false;
            colorTagIsOpen = false;
        }

        public static void WriteErrorString(string errorString, ConsoleColor colour = ConsoleColor.White)
        {
            // Flush any unwritten characters first
            FlushStringBuilder();
            // Only the console colour changes, and currentForegroundColour is left as it is, so
            // buffered colour tracking is not disturbed by writes to stderr.
            if (colour != currentForegroundColour)
            {
                Console.ForegroundColor = colour;
            }
            TextWriter errorOutput = Console.Error;
            errorOutput.Write(errorString);
            errorOutput.Flush();
            if (colour != currentForegroundColour)
            {
                Console.ForegroundColor = currentForegroundColour;
            }
        }

        public static void WriteErrorLine(string errorMessage, ConsoleColor colour = ConsoleColor.White)
        {
            // Flush any unwritten characters first
            FlushStringBuilder();
            if (colour != currentForegroundColour)
            {
                Console.ForegroundColor = colour;
            }
            TextWriter errorOutput = Console.Error;
            errorOutput.WriteLine(errorMessage);
            errorOutput.Flush();
            if (colour != currentForegroundColour)
            {
                Console.ForegroundColor = currentForegroundColour;
            }
        }

        public static void WriteLine(string line, ConsoleColor colour, FileFormat outputFormat, OutputFork fork = OutputFork.SingleOutput)
        {
            WriteString(line, colour, outputFormat, fork);
            // The line ending is written in plain-text mode, so it goes inside any open tag and
            // does not open a new span; a forked line is ended on stderr below.
            WriteString("\r\n", colour, FileFormat.PlainText);
            FlushStringBuilder();
            // It can be useful to have the output to both the file and the console e.g. if a large disk image is being run against both the file
            // and user can see output on console. The primary exception is listing of files found in disk images, which is dealt with
            // by itself, otherwise there's no reason we can't send the human output in the produced *-report.txt
            if (fork == OutputFork.ForkToStderr && outputRedirectedToTextFile)
            {
                WriteErrorLine("", colour);
            }
        }

        public static void WriteString(string characterString, ConsoleColor colour, FileFormat outputFormat, OutputFork fork = OutputFork.SingleOutput)
        {
            // Just in case...
            if (characterString.Length > 0)
            {
                ConsoleColor priorColour = currentForegroundColour;
                // If the colour has changed we need to flush to retain colour ordering
                if (colour != currentForegroundColour)
                {
                    FlushStringBuilder();
                    Console.ForegroundColor = colour;
                    currentForegroundColour = colour;
                }
                // Write a plain character to standard error as well as to standard output, for nice human output to console when user is using a pipe
                if (fork == OutputFork.ForkToStderr && outputRedirectedToTextFile)
                {
                    WriteErrorString(characterString, colour);
                }
                // Write a plain character normally, processing as required by the FileFormat
                if (outputFormat == FileFormat.HTML && outputRedirectedToTextFile)
                {
                    // A colour change inside HTML closes the open span before a new one is opened,
                    // so spans are never nested.
                    if ((priorColour != currentForegroundColour) && colorTagIsOpen)
                    {
                        nextStringForOutput.Append("</span>");
                        colorTagIsOpen = false;
                    }
                    // A span is also opened when none is open, for example at the very first write
                    // after a file is opened.
                    if ((priorColour != currentForegroundColour) || (!colorTagIsOpen))
                    {
                        // A colour missing from the map gives a null name and so produces an empty
                        // colour attribute. Every ConsoleColor is in both tables, though.
                        consoleToHtmlColorMap.TryGetValue(colour, out string? colourString);
                        nextStringForOutput.Append("<span style=\"color:" + colourString + ";\">");
                        colorTagIsOpen = true;
                    }
                    characterString = ReplaceHtmlEntities(characterString);
                }
                else if (outputFormat == FileFormat.BBCode && outputRedirectedToTextFile)
                {
                    if ((priorColour != currentForegroundColour) && colorTagIsOpen)
                    {
                        nextStringForOutput.Append("[/color]");
                        colorTagIsOpen = false;
                    }
                    if ((priorColour != currentForegroundColour) || (!colorTagIsOpen))
                    {
                        consoleToBBCodeColorMap.TryGetValue(colour, out string? colourString);
                        nextStringForOutput.Append("[color=" + colourString + "]");
                        colorTagIsOpen = true;
                    }
                    // No replacement of entities is required for BBCode
                }
                // Write a plain character to standard output
                nextStringForOutput.Append(characterString);
            }
        }

        public static void WriteStringNoBuffer(string characterString, ConsoleColor colour, FileFormat outputFormat)
        {
            ConsoleColor priorColour = currentForegroundColour;
            // WE DON'T FLUSH WITH THIS METHOD IN ORDER TO AVOID FEEBACK LOOPS AND COLOUR CHANGES BEING PROCESSED AS OF A LATER TIME
            // If the colour has changed we need to flush to retain colour ordering, but we don't here so if collating a number of characters under one
            // colour (for the best HTML/BBCode results) we don't lose the characters already collected
            if (colour != currentForegroundColour)
            {
                Console.ForegroundColor = colour;
                currentForegroundColour = colour;
            }
            // I don't think we need to worry about diverting the error stream on the not-buffered route as it's only used for terminal exit messages
            // at the moment
            //
            // Write a plain character normally, processing as required by the FileFormat
            if (outputFormat == FileFormat.HTML && outputRedirectedToTextFile)
            {
                if ((priorColour != currentForegroundColour) && colorTagIsOpen)
                {
                    Console.Write("</span>");
                    colorTagIsOpen = false;
                }
                if ((priorColour != currentForegroundColour) || (!colorTagIsOpen))
                {
                    consoleToHtmlColorMap.TryGetValue(colour, out string? colourString);
                    Console.Write("<span style=\"color:" + colourString + ";\">");
                    colorTagIsOpen = true;
                }
                characterString = ReplaceHtmlEntities(characterString);
            }
            else if (outputFormat == FileFormat.BBCode && outputRedirectedToTextFile)
            {
                if ((priorColour != currentForegroundColour) && colorTagIsOpen)
                {
                    Console.Write("[/color]");
                    colorTagIsOpen = false;
                }
                if ((priorColour != currentForegroundColour) || (!colorTagIsOpen))
                {
                    consoleToBBCodeColorMap.TryGetValue(colour, out string? colourString);
                    Console.Write("[color=" + colourString + "]");
                    colorTagIsOpen = true;
                }
                // No replacement of entities is required for BBCode
            }
            // Write a plain character to standard output, ignoring any error redirection we may been asked for by SwitchConsoleOutputToStderr()
            Console.Write(characterString);
        }

        public static void FlushStringBuilder(bool suppressExitOnCtrlC = false)
        {
            // Writing the buffer before checking Ctrl+C means text already produced reaches the
            // output before the interrupted exit.
            Console.Write(nextStringForOutput);
            nextStringForOutput.Clear();
            // If the user tried to break out of the run with Ctrl+C and we are here
            // in order to make sure nothing gets lost...
            if (ctrlCPressed)
            {
                // ...act on the break request
                string whatFailed = currentInputXofNFile + ", " + currentInputFile;
                ExitAndRestoreEvironment("\nInterrupted by Ctrl-C processing file " + whatFailed, CurrentOutputFileFormat, 0, suppressExitOnCtrlC);
            }
        }

        public static string[] GetInputFileList(string inputFilePath, FileFormat outputFormat, bool recurseSubdirectoriesForWildcards, out string inputDirectoryOnly, out string inputFileName, out string inputFileType)
        {
            List<string> directoryList = new List<string>();
            List<string> fileList = new List<string>();
            inputFileName = Path.GetFileName(inputFilePath ?? "");
            inputFileType = Path.GetExtension(inputFilePath ?? "");
            // The folder part of the input path, defaulting to the current folder
            inputDirectoryOnly = Path.GetDirectoryName(inputFilePath) ?? @".\";
            try
            {
                // A relative folder, or none, is taken from the current folder, so it has a parent to search in
                inputDirectoryOnly = Path.GetDirectoryName(Path.GetFullPath(inputFilePath ?? "")) ?? inputDirectoryOnly;
                // Enumerate the first, and only the first, folder that matches any paths, including within ../folder - i.e. are there files at the right level?
                EnumerationOptions enumerationOptionsForDirectories = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
                // Find the highest level folder we want to match against
                string? testPath = Path.GetDirectoryName(inputDirectoryOnly);
                testPath ??= @".\";
                // Find the bottom level folder we want to match against
                string bottomLevelFolder = Path.GetFileName(inputDirectoryOnly);
                // The last part of the folder is used as a search pattern in its parent folder, so
                // wildcards in a folder name match several folders.
                foreach (string directory in Directory.EnumerateDirectories(testPath, bottomLevelFolder, enumerationOptionsForDirectories))
                {
                    // Copy each item we're good to process up into the list we are going to work with in the rest of the method
                    directoryList.Add(directory);
                }
                foreach (string directory in directoryList)
                {
                    EnumerationOptions enumerationOptionsForFiles = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = recurseSubdirectoriesForWildcards };
                    // The file name part can hold wildcards, and subfolders are searched only when
                    // the caller asks for it.
                    foreach (string file in Directory.EnumerateFiles(directory, inputFileName, enumerationOptionsForFiles))
                    {
                        fileList.Add(file);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine("Exception processing " + inputFilePath + "\nMessage:" + ex.Message, exceptionDetailColour, outputFormat, OutputFork.ForkToStderr);
            }
            return fileList.ToArray();
        }

        public static void DisplayInputExclusionInformation(FileFormat outputFormat, string[] inputExclusionList)
        {
            if (inputExclusionList.Length != 0)
            {
                string informationString = "Source files will be excluded if they match: ";
                WriteString(informationString, exclusionDetailColour, outputFormat, OutputFork.ForkToStderr);
                informationString = "";
                int index = 0;
                foreach (string str in inputExclusionList)
                {
                    informationString += (index > 0 ? ", " : "") + str;
                    index++;
                }
                WriteLine(informationString, exclusionDetailColour, outputFormat, OutputFork.ForkToStderr);
            }
        }

        public static void DisplayDirectoryFilteringInformation(FileFormat outputFormat, string[] directoryList)
        {
            if (directoryList.Length != 0)
            {
                WriteString("Filtering files on disk image by " + (directoryList.Length > 1 ? "these directories: " : "this directory: "), directoryDetailColour, outputFormat, OutputFork.ForkToStderr);
                WriteLine(DirectoriesAsSpaceSeparatedString(directoryList), directoryDetailColour, outputFormat, OutputFork.ForkToStderr);
            }
        }

        public static string DirectoriesAsSpaceSeparatedString(string[] directoryList)
        {
            string allDirectories = "";
            foreach (string directory in directoryList)
            {
                // Each directory is followed by a space, and so is the last one.
                allDirectories += directory + " ";
            }
            return allDirectories;
        }

        public static void DisplayExportSelectionInformation(FileFormat outputFormat, string[] exportSelectionStringList)
        {
            if (exportSelectionStringList.Length != 0)
            {
                string informationString = "Exporting files matching: ";
                WriteString(informationString, exportDetailColour, outputFormat, OutputFork.ForkToStderr);
                informationString = "";
                int index = 0;
                foreach (string str in exportSelectionStringList)
                {
                    informationString += (index > 0 ? ", " : "") + str;
                    index++;
                }
                WriteLine(informationString, exportDetailColour, outputFormat, OutputFork.ForkToStderr);
            }
        }

        public static void DisplaySearchFilteringInformation(FileFormat outputFormat, string[] searchStringList)
        {
            if (searchStringList.Length != 0)
            {
                string informationString = "Searching in disk image for " + (searchStringList.Length == 1 ? "this substring: " : "these substrings: ");
                WriteString(informationString, searchDetailColour, outputFormat, OutputFork.ForkToStderr);
                informationString = "";
                int index = 0;
                foreach (string str in searchStringList)
                {
                    informationString += (index > 0 ? ", " : "") + str;
                    index++;
                }
                WriteLine(informationString, searchDetailColour, outputFormat, OutputFork.ForkToStderr);
            }
        }

        public static string CurrentInputFile => currentInputFile;

        public static string CurrentInputXofNFile => currentInputXofNFile;

        public static string SetInputFileInProgress(string inputFilePath, int totalInputFiles, int inputFileNumber)
        {
            currentInputFile = inputFilePath;
            currentInputXofNFile = StringForItemXofN(totalInputFiles, inputFileNumber);
            return currentInputXofNFile + ", " + inputFilePath;
        }

        public static bool CtrCPressed
        {
            get
            {
                return ctrlCPressed;
            }

            set
            {
                ctrlCPressed = value;
            }
        }

        public static void CtrlCHandler(object? sender, ConsoleCancelEventArgs? args)
        {
            // Set the cancel property to true to prevent the process from terminating
            if (args != null)
            { args.Cancel = true; }
            // Record the Ctrl+C 
            ctrlCPressed = true;
        }

        public static string StringForItemXofN(int totalItemsN, int currentItemX)
        {
            string longestNAsString = totalItemsN.ToString();
            int longestAsStringSize = longestNAsString.Length;
            string currentItemAsString = currentItemX.ToString();
            int currentItemSize = currentItemAsString.Length;
            // Pads the current number to the width of the total; e.g. total 120 and item 7 give "
            // 7/120".
            return new string(' ', longestAsStringSize - currentItemSize) + currentItemAsString + "/" + longestNAsString;
        }

        public static void WriteBinaryDataAsEscapedString(FileFormat outputFileFormat, int charactersPerLine, ref byte[] dataBytes, int startOfForcedHex = 0)
        {
            int charactersOnLine = 0;
            int currentByte = 0;
            foreach (byte byteValue in dataBytes)
            {
                // We are processing the first character that appears on a line, so we need a line number
                charactersOnLine++;
                // Bytes at or beyond startOfForcedHex are always shown in hex, so a value of 0
                // turns every byte into hex.
                bool forceHex = currentByte >= startOfForcedHex;
                currentByte++;
                // Insert a newline for the next character if the line is full, or if end of the data
                char trailingCharacter = ' ';
                // A newline goes after the last byte of a full line and after the final byte of
                // the data. A charactersPerLine of 0 or less never wraps.
                if (((charactersPerLine > 0) && (charactersOnLine == charactersPerLine)) || currentByte == dataBytes.Length)
                {
                    trailingCharacter = '\n';
                    charactersOnLine = 0;
                }
                // Write a line number
                else if (charactersOnLine - 1 == 0)
                {
                    WriteString($"{currentByte - 1:x6} ", lineNumberColour, outputFileFormat);
                }
                WriteByteAsHex(byteValue, outputFileFormat, trailingCharacter, forceHex);
            }
        }

        public static string WriteByteAsHex(byte nextByte, FileFormat outputFileFormat, char trailingCharacter = ' ', bool forceHex = false)
        {
            string nextCharacter;
            // A non-short-circuit OR is used, and both operands are cheap with no side effects.
            if ((IsNonPrintableCharacter(nextByte)) | forceHex)
            {
                nextCharacter = $"{nextByte:X2}{(trailingCharacter == '\0' ? "" : trailingCharacter.ToString())}";
                WriteString(nextCharacter, ConsoleColor.Magenta, outputFileFormat);
            }
            else
            {
                // A printable byte is padded to two columns with a leading space so it lines up
                // with a two-digit hex value.
                nextCharacter = $" {Convert.ToChar(nextByte)}{(trailingCharacter == '\0' ? "" : trailingCharacter.ToString())}";
                WriteString(nextCharacter, ConsoleColor.Yellow, outputFileFormat);
            }
            return nextCharacter;
        }

        public static void WriteByteArrayInBasicProgramAstEscapedString(FileFormat outputFileFormat, int charactersPerLine, ref byte[] dataBytes)
        {
            int charactersOnLine = 0;
            int currentByte = 0;
            int lengthOfData = dataBytes.Length;
            foreach (byte byteValue in dataBytes)
            {
                // If this is the first byte we're processing to output for the current line write the address of the current byte
                if (charactersOnLine == 0)
                {
                    WriteString($"{currentByte:x8}: ", lineNumberColour, outputFileFormat);
                }
                charactersOnLine++;
                currentByte++;
                WriteEscapedByte(byteValue, outputFileFormat);
                // If the current line has reached the max width we produce for this debug-style dump by inserting a newline
                if (((charactersPerLine > 0) && (charactersOnLine == charactersPerLine)) || currentByte == lengthOfData)
                {
                    // Insert a newline for the next character if the line is full, or if end of the data
                    WriteString("\n", ConsoleColor.White, outputFileFormat);
                    charactersOnLine = 0;
                }
            }
        }

        public static TextRun WriteEscapedByte(byte nextByte, FileFormat outputFileFormat, bool forceHex = false, bool suppressOutput = false)
        {
            TextRun workRun = new TextRun(ConsoleColor.White, "");
            string outputString;
            // If the byte is a control code, or above 126, or forced to hex 
            if ((IsNonPrintableCharacter(nextByte)) | forceHex)
            {
                // Note: The space at the beginning of the string is deliberate to provide padding to the following string
                outputString = $" {nextByte:X2}";
                if (!suppressOutput)
                {
                    WriteString(outputString, BBCUtils.escapedCharacterColour, outputFileFormat);
                }
                else
                {
                    workRun = new TextRun(BBCUtils.escapedCharacterColour, outputString);
                }
            }
            else
            {
                // Note: The two spaces at the beginning of the string are deliberate padding to accomodate for multi-character escaped bytes
                outputString = Convert.ToChar(nextByte).ToString();
                if (!suppressOutput)
                {
                    WriteString("  " + outputString, BBCUtils.quoteColour, outputFileFormat);
                }
                else
                {
                    workRun = new TextRun(BBCUtils.quoteColour, outputString);
                }
            }
            return workRun;
        }

        public static string ReplaceHtmlEntities(string inputString)
        {
            // Hyphens become non-breaking hyphens, and the visible control pictures are mapped to
            // display glyphs so that listings keep their column widths.
            return inputString.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("-", "&#8209;").Replace("'", "&apos;").Replace("\"", "&quot;").Replace("␈", "&#x2408;").Replace("␊", "&#x21B4;").Replace("␌", "&#x240C;").Replace("␍", "&#x240D;").Replace("␣", "&#x2591;").Replace("␡", "&#x2421;").Replace("�", "&#x2426;").Replace("\0", "&#x2400;");
        }

        public static void WriteHtmlHeader(string documentTitle)
        {
            if (outputRedirectedToTextFile)
            {
                Console.WriteLine("<!DOCTYPE html>");
                Console.WriteLine("<HTML LANG=\"EN\">");
                Console.WriteLine("<HEAD>");
                Console.WriteLine("<TITLE>" + documentTitle + "</TITLE>");
                Console.WriteLine("<STYLE>BODY {background-color:Black;}</STYLE>");
                Console.WriteLine("<STYLE>PRE {font-family:ModeSeven, Bedstead Extended, Courier, monospace;}</STYLE>");
                Console.WriteLine("</HEAD>");
            }
        }

        public static void WriteHtmlBodyStart()
        {
            if (outputRedirectedToTextFile)
            {
                Console.WriteLine("<BODY bgcolor=\"black\">");
                Console.WriteLine("<PRE>");
            }
        }

        public static void WriteHtmlBodyEnd()
        {
            if (outputRedirectedToTextFile)
            {
                if (colorTagIsOpen)
                {
                    Console.WriteLine("</span>");
                    colorTagIsOpen = false;
                }
                Console.WriteLine("</PRE>");
                Console.WriteLine("</BODY>");
                Console.WriteLine("</HTML>");
            }
        }

        public static void WriteBBCodeHeader(string documentTitle)
        {
            if (outputRedirectedToTextFile)
            {
                Console.WriteLine("[b]" + documentTitle + "[/b]");
                Console.WriteLine("[font=monospace][pre]");
            }
        }

        public static void WriteBBCodeBodyEnd()
        {
            if (outputRedirectedToTextFile)
            {
                if (colorTagIsOpen)
                {
                    Console.WriteLine("[/color]");
                    colorTagIsOpen = false;
                }
                Console.WriteLine("[/pre][/font]");
            }
        }

        private static void PopulateColourMap()
        {
            // The maps are filled only once, because a second Add of the same colour would throw.
            if (consoleToHtmlColorMap.Count == 0)
            {
                // Create the map for HTML colour codes
                foreach (ColorMappingEntry colour in htmlColorArray)
                {
                    consoleToHtmlColorMap.Add(colour.colourValueForConsole, colour.colourName);
                }
                // Create the map for BBCode colour tags
                foreach (ColorMappingEntry colour in bbcodeColorArray)
                {
                    consoleToBBCodeColorMap.Add(colour.colourValueForConsole, colour.colourName);
                }
                // Record that we populated the console colour to HTML colour map so we only do it once
                colourMapPopulated = true;
            }
        }

        public static FilePathValidity ValidateFile(string path, out string absolutePath, string RelativePath = "", string Extension = "")
        {
            FilePathValidity FileIsValid = FilePathValidity.Invalid;
            absolutePath = "";
            System.IO.FileInfo? workFileInfo = null;

            // Check that there's something there
            if (path != "")
            {
                // The path contains no invalid characters
                if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) == -1)
                {
                    try
                    {
                        // If this is a local reference e.g. .\MyFile.png or a relative path .\MyFolder\MyFile.png
                        if (!Path.IsPathRooted(path))
                        {
                            // Check to see if there's any further information about the relative folder, if not, use the current directory
                            if (String.IsNullOrEmpty(RelativePath))
                            {
                                // Without a base folder, a relative path is resolved against the
                                // current directory.
                                path = Path.GetFullPath(path);
                            }
                            // If there is then combine it with the given path
                            else
                            {
                                path = Path.Combine(RelativePath, path);
                            }
                        }
                        // As we've overriden FilePathValidity (see below) put us at the next level up as we have permissions to get the FileInfo
                        FileIsValid = FilePathValidity.NoPermission;
                        workFileInfo = new System.IO.FileInfo(path);
                        // If the file doesn't exist override FilePathValidity as it hasn't been set yet, and FileInfo won't throw an exception
                        if (!workFileInfo.Exists)
                        {
                            // If the request contains * or ? it's probably a wildcard and not an absolute file path
                            if (path.Contains('?') || path.Contains('*'))
                            {
                                FileIsValid = FilePathValidity.Wildcard;
                            }
                            else
                            {
                                FileIsValid = FilePathValidity.DoesNotExist;
                            }
                        }
                        // If the file does exist and it's the right Extension set our return value
                        else if (!String.IsNullOrEmpty(Extension))
                        {
                            if (Path.GetExtension(path).Equals(Extension, StringComparison.InvariantCultureIgnoreCase))
                            {
                                path = path.Trim();
                                FileIsValid = FilePathValidity.Exists;
                            }
                        }
                        // If the file does exist and the calling code isn't checking for Extension just set the result to valid
                        else
                        {
                            FileIsValid = FilePathValidity.Exists;
                        }
                    }
                    // This exception is thrown if there's a problem with the argument
                    catch (ArgumentException) { FileIsValid = FilePathValidity.BadArgument; }
                    // If this exception happens we don't revert to InternalFilePath as there's a more general problem
                    catch (Exception) { }
                }
                // Pass the absolute path back if we have it, otherwise pass back path
                absolutePath = (workFileInfo == null) ? path : workFileInfo.FullName;
            }
            return FileIsValid;
        }

        public static string ConvertBasicLineDataToString(int lineNumber, ref byte[] lineData, bool suppressLineNumbers, IndentStyle indentStyle, bool escapeControlCodes, ref int indentLevel, ref int caseBlockLevel, FileFormat outputFormat)
        {
            // The returned text is the plain listing without colours, and escaped bytes appear as
            // their hex form.
            string returnLine = "";
            int LineLength = lineData.Length;
            ConsoleColor wordColour = ConsoleColor.White;
            int indent = 0;
            string leftMargin = "";
            List<TextRun> textRuns = new List<TextRun> { };
            bool insideAString = false;
            bool insideARemStatement = false;
            bool insideDataStatement = false;
            // Any of the loops below may advance i by up to three bytes past the current one.
            for (int i = 0; i < LineLength; i++)
            {
                byte currentByte = lineData[i];
                byte nextByte = 0;
                byte nextNextByte = 0;
                // Workaround based on the behaviour of GOTO line number being future proofed by Acorn in that there's a spare byte in there they never really used but
                // which led to assumptions about what followed the GOTO token. Let's naively just skip it and then decode the three bytes of the line number,
                // assuming that being able to say we found GOTU 10 down from the current line is ok for the decompiled output for sanity checks
                if (currentByte == 0x8d && !insideAString)
                {
                    // There must be room for three more bytes after the token, otherwise the bytes
                    // that follow are left undecoded and a warning is written.
                    if (LineLength - i > 3)
                    {
                        byte b1 = lineData[++i];
                        byte b2 = lineData[++i];
                        byte b3 = lineData[++i];
                        int lineNumberAfterGoto = (int)DecodGotoLineNumber(b1, b2, b3);
                        // When indenting is on, a space is put in front so the number does not run
                        // into the preceding keyword.
                        string lineNumberAsString = $"{((indentStyle != IndentStyle.None) ? " " : "")}{lineNumberAfterGoto}";
                        // Handily, being as close to original line content as we can, the line number after GOTO will be in sequential text after the GOTO token,
                        // and it seems appropriate to call GOTO token a "keyword" for hightlighting purposes
                        textRuns.Add(new TextRun(lineNumberColour, lineNumberAsString));
                    }
                    else
                    {
                        WriteLine("Token 0x8d must be followed by three bytes represeting a 'GOTO' line number, at line " + lineNumber, ConsoleColor.Red, FileFormat.PlainText);
                    }
                }
                else
                {
                    // LOOP...ENDLOOP, also handles long, single-byte tokens that look like multi-byte single byte tokens as far as the sequential handling of the loop is concerned here
                    if (!insideAString && !insideARemStatement && !insideDataStatement)
                    {
                        // This may move i forward and fill in nextByte and nextNextByte, so the
                        // lookup below can find multi-byte keywords.
                        HandleMultiByteAndAmbiguousTokens(lineData, ref caseBlockLevel, ref i, currentByte, ref nextByte, ref nextNextByte);
                    }
                    // Bytes that were not consumed as lookahead stay 0, matching the zero padding
                    // of single-byte entries in the token table.
                    Tuple<byte, byte, byte> tokenMapEntry = new Tuple<byte, byte, byte>(currentByte, nextByte, nextNextByte);
                    string nextString = "";
                    bool tokenMapEntryWasNotFound = true;
                    if (!insideAString && !insideARemStatement && !insideDataStatement)
                    {
                        // When the lookup fails the byte is printed as a literal character.
                        tokenMapEntryWasNotFound = !deTokenizeMap.TryGetValue(tokenMapEntry, out nextString);
                    }
                    if (tokenMapEntryWasNotFound || insideAString || insideARemStatement || insideDataStatement)
                    {
                        if (IsNonPrintableCharacter(currentByte) && escapeControlCodes)
                        {
                            TextRun workRun = WriteEscapedByte(currentByte, outputFormat, forceHex: true, suppressOutput: true);
                            textRuns.Add(workRun);
                            nextString = workRun.Text;
                            // Black is used as a marker meaning the escaped run has already been
                            // added, so the general add below skips it.
                            wordColour = ConsoleColor.Black;
                        }
                        else
                        {
                            nextString = Convert.ToChar(currentByte).ToString();
                            if (insideARemStatement)
                            {
                                wordColour = remColour;
                            }
                            else if (insideDataStatement)
                            {
                                wordColour = dataLineColour;
                            }
                            else if (nextString == "\"")
                            {
                                // Each double quote toggles string mode, and the quote itself
                                // takes the string colour.
                                insideAString = !insideAString;
                                wordColour = quoteColour;
                            }
                            else if (!insideAString)
                            {
                                wordColour = regularCharacterColour;
                            }
                            else
                            {
                                wordColour = quoteColour;
                            }
                        }
                    }
                    else
                    {
                        wordColour = keywordColour;
                        // Manipulate indents if the user asked for them
                        if (indentStyle != IndentStyle.None)
                        {
                            // Only entries with a zero second byte appear in the loop tables, so
                            // multi-byte tokens never change the indent.
                            if (FoundALoopStartKeyword(currentByte, nextByte))
                            {
                                indent += 2;
                            }
                            else if (FoundALoopEndKeyword(currentByte, nextByte))
                            {
                                indent -= 2;
                                if (currentByte == 0xcb)
                                {
                                    caseBlockLevel--;
                                }
                            }
                        }
                        // A REM or DATA token switches to literal mode until the end of the line,
                        // so the bytes after it are not detokenized.
                        insideARemStatement = (currentByte == 0xf4);
                        insideDataStatement = currentByte == 0xdc;
                    }
                    if (wordColour != ConsoleColor.Black)
                    {
                        textRuns.Add(new TextRun(wordColour, nextString));
                    }
                    returnLine += nextString;
                }
            }
            // Write the main part of the line, simple i.e. without loop indents then follow
            if (!suppressLineNumbers)
            {
                WriteString(string.Format("{0,5}", lineNumber), lineNumberColour, outputFormat);
            }
            // Start writing the line contents
            leftMargin = new string(' ', indentLevel);
            // Adjust indent prior to processng next line if required
            indentLevel += indent;
            // Keep indentLevel at one or more
            if (indentLevel < 1)
            {
                indentLevel = 1;
            }
            // Tweak fudging of BBC for Windows' implementation of REPEAT/UNTIL that omits indenting the content between the two tokens
            if (indent < 0 && indentStyle == IndentStyle.BBCForWindows)
            {
                leftMargin = new string(' ', indentLevel);
            }
            // Write the indent as required by the caller
            WriteString(leftMargin, lineNumberColour, outputFormat);
            // Write the BASIC code for the line
            foreach (TextRun textItem in textRuns)
            {
                WriteString(textItem.Text ?? "", textItem.Colour, outputFormat);
            }
            // WriteLine ends the line and flushes the buffer, so each BASIC line reaches the
            // output complete.
            WriteLine("", ConsoleColor.White, outputFormat);
            return returnLine;
        }

        private static bool FoundALoopStartKeyword(byte nextByte, byte nextBytePlusOne)
        {
            bool returnValue = false;
            // The table holds pairs, so the index moves in steps of two and compares both bytes of
            // each pair.
            for (int number = 0; number < loopStartCodePairs.Length; number += 2)
            {
                if (nextByte == loopStartCodePairs[number] && nextBytePlusOne == loopStartCodePairs[number + 1])
                {
                    returnValue = true;
                    break;
                }
            }
            return returnValue;
        }

        public static void HandleMultiByteAndAmbiguousTokens(byte[] lineData, ref int caseBlockLevel, ref int currentByteIndex, byte nextByte, ref byte nextBytePlusOne, ref byte nextBytePlusTwo)
        {
            int lineLength = lineData.Length;
            // Each branch reads ahead only while at least one more byte is left, so indexing past
            // the end of lineData never happens.
            if (nextByte == 0x42 && lineLength - currentByteIndex > 1)
            {
                nextBytePlusOne = lineData[++currentByteIndex];
                if (nextBytePlusOne != 0x59)
                {
                    // When the byte that follows does not complete a two-byte token, the index is
                    // stepped back and the lookahead is cleared, so the byte is handled again as
                    // its own character.
                    currentByteIndex--;
                    nextBytePlusOne = 0;
                    return;

                }
            }
            else if (nextByte == 0xb8 && lineLength - currentByteIndex > 1)
            {
                nextBytePlusOne = lineData[++currentByteIndex];
                if (nextBytePlusOne != 0x50)
                {
                    nextBytePlusOne = 0;
                    currentByteIndex--;
                    return;
                }
            }
            else if (nextByte == 0xc6 && lineLength - currentByteIndex > 1)
            {
                nextBytePlusOne = lineData[++currentByteIndex];
                if (nextBytePlusOne != 0x8f)
                {
                    currentByteIndex--;
                    nextBytePlusOne = 0;
                    return;
                }
            }
            else if (nextByte == 0xc7 && lineLength - currentByteIndex > 1)
            {
                nextBytePlusOne = lineData[++currentByteIndex];
                // A two-byte extension follows
                if (nextBytePlusOne >= 0x8e)
                {
                    return;
                }
                // Just C7 so far, skip over
                else
                {
                    currentByteIndex--;
                    nextBytePlusOne = 0;
                    return;
                }
            }
            else if (nextByte == 0xc8 && lineLength - currentByteIndex > 1)
            {
                nextBytePlusOne = lineData[++currentByteIndex];
                // A second byte of 0x8e or above forms a two-byte token, for example C8 8E for CASE.
                if (nextBytePlusOne >= 0x8e)
                {
                    return;
                }
                // If we didn't find OF further on in the line make the value of nextBytePlusTwo invalid to focus on single C8 words
                bool foundOFFurtherDownLine = false;
                int scanIndex;
                for (scanIndex = currentByteIndex; scanIndex < lineLength; scanIndex++)
                {
                    if (lineData[scanIndex] == 0xca)
                    {
                        foundOFFurtherDownLine = true;
                        break;
                    }
                }
                if (!foundOFFurtherDownLine)
                {
                    nextBytePlusTwo = 0xff;
                }
                // Skip over in all cases
                currentByteIndex--;
                nextBytePlusOne = 0;
                // Special case: let's increase case block indent in anticipation of matching OF keywords on lines that follow
                caseBlockLevel++;
                return;
            }
            else if (nextByte == 0xc9)
            {
                // Inside a case block 0xc9 becomes the key C9 00 FF (WHEN) and is not read as LIST
                // or LISTO.
                if (caseBlockLevel > 0)
                {
                    nextBytePlusTwo = 0xff;
                    return;
                }
                else if (lineLength - currentByteIndex > 1)
                {
                    // Outside a case block, 0xc9 followed by 0x4f is taken as LISTO.
                    nextBytePlusOne = lineData[++currentByteIndex];
                    if (nextBytePlusOne != 0x4f)
                    {
                        currentByteIndex--;
                        nextBytePlusOne = 0;
                        return;
                    }

                }
            }
        }

        private static bool FoundALoopEndKeyword(byte nextByte, byte nextBytePlusOne)
        {
            bool returnValue = false;
            for (int number = 0; number < loopEndCodePairs.Length; number += 2)
            {
                if (nextByte == loopEndCodePairs[number] && nextBytePlusOne == loopEndCodePairs[number + 1])
                {
                    returnValue = true;
                    break;
                }
            }
            return returnValue;
        }

        private static bool IsNonPrintableCharacter(byte byteValue)
        {
            // Treats everything outside 32 to 126 as non-printable, so bytes of 127 and above are
            // shown in hex.
            return Char.IsControl((Char)byteValue) || (byteValue < 32) || byteValue > 126;
        }

        /// <summary>
        /// Rebuilds a line number from the three bytes after token 0x8d: the top bits of the low
        /// and high bytes are packed into byte1, and the low six bits of each come from byte2 and
        /// byte3 with XOR masks applied.
        /// </summary>
        private static uint DecodGotoLineNumber(byte byte1, byte byte2, byte byte3)
        {
            uint work = byte1;
            // Shifting byte1 left by two moves its low-byte bits into positions 6 and 7 so that
            // they can be masked off with 0xc0.
            uint higherDigits = work << 2;
            uint topBits = higherDigits & 0xc0;

            work = byte2;
            uint lowerDigits = topBits ^ work;

            work = byte3;
            // Shifting byte1 left a further two bits lines up its high-byte bits with byte3, and
            // the 0xff mask below drops the overflow.
            higherDigits = work ^ (higherDigits << 2);
            higherDigits &= 0xff;

            // The result is high byte * 256 + low byte, so it always lies between 0 and 65535.
            lowerDigits = lowerDigits | (higherDigits << 8);
            return lowerDigits;
        }

        public static BasicFileFormat ReadBasicFileAndWriteToOutput(string inputFileFullPath, FileFormat outputFormat, bool suppressLineNumbers, bool escapeControlCodes, IndentStyle indentStyle, int numberOfEscapedBinaryValuesPerLine, int numberOfBytesToRead, BinaryReader br, ref int totalBytesRead)
        {
            // The token maps are filled on first use and not in the static constructor, so a tool
            // that never detokenizes never builds them.
            if (!tokenMapPopulated)
            {
                PopulateTokenToKeywordMaps();
            }
            int indentLevel = 1;
            // Read the BASIC program, and identify what dialect we're going to process, if its invalid return Invalid and no error message
            BasicFileFormat basicFormat = DetectBasicDialect(br, out byte[] firstFourBytes);
            // If it's not Acorn, or Windows or SDL, but a Windows file saved with 'LIST ON' and without line numbers (Windows and BBC Basic for Windows support this syntax)
            if (basicFormat == BasicFileFormat.WindowsOrSDLWithoutLineNumbers)
            {
                suppressLineNumbers = true;
            }
            if (basicFormat == BasicFileFormat.Invalid)
            {
                totalBytesRead = HandleInvalidFile(inputFileFullPath, outputFormat, escapeControlCodes, numberOfEscapedBinaryValuesPerLine, numberOfBytesToRead, br, firstFourBytes);
            }
            // The file is Acorn or Windows BBC BASIC so we can enumerate the lines converting to text and even process differences due to loop indenting in some versions
            else
            {
                int currentCaseBlockLevel = 0;
                byte lineNumHi;
                // Loop until we reach the end marker, 0d ff, for the entire program
                do
                {
                    // For Acorn and Windows the first four bytes are different
                    // Acorn: [OX_Value][Line_Num_hi][Line_Num_lo][Line_Length]
                    // Win:   [Line_Length][Line_Num_lo][Line_Num_hi]
                    byte lineLength;
                    byte lineNumLo;
                    if (basicFormat == BasicFileFormat.Acorn)
                    {
                        br.ReadByte();
                        totalBytesRead++;
                        lineNumHi = br.ReadByte();
                        totalBytesRead++;
                        // Catch the terminator halfway through the reads and forget about the rest
                        if (lineNumHi == 0xff)
                        {
                            // With continue, the do-while condition is tested next, and lineNumHi
                            // being 0xff ends the loop there.
                            continue;
                        }
                        lineNumLo = br.ReadByte();
                        totalBytesRead++;
                        lineLength = br.ReadByte();
                        totalBytesRead++;
                    }
                    else
                    {
                        lineLength = br.ReadByte(); totalBytesRead++;
                        lineNumLo = br.ReadByte(); totalBytesRead++;
                        lineNumHi = br.ReadByte(); totalBytesRead++;
                    }
                    // Handle the final line number FFFF bytes on Windows
                    if (lineNumHi != 0xff)
                    {
                        int currentLineNumber = lineNumHi * 256 + lineNumLo;
                        // Now 4 is 3, this changed to account for the extra 0x0d byte that follows the terminator byte 0x00 
                        // in Windows and SDL versions, and has been accounted for in some tests and not others
                        lineLength -= 4;
                        byte[] lineData = br.ReadBytes(lineLength);
                        totalBytesRead += lineLength;

                        // After reading line data from Acorn detokenise we can expect 13, not 0D 00, to be next in the input stream,
                        // so we just need to ignore it. Windows will have been set up to expect it by lineLength.
                        if (basicFormat != BasicFileFormat.Acorn)
                        {
                            br.ReadByte();
                            totalBytesRead++;
                        }
                        // Write a BBC BASIC line - some variations are in here
                        ConvertBasicLineDataToString(currentLineNumber, ref lineData, suppressLineNumbers, indentStyle, escapeControlCodes, ref indentLevel, ref currentCaseBlockLevel, outputFormat);
                    }
                } while (lineNumHi != 0xff && totalBytesRead < numberOfBytesToRead);
            }
            return basicFormat;
        }

        private static int HandleInvalidFile(string inputFileFullPath, FileFormat outputFormat, bool escapeControlCodes, int numberOfEscapedBinaryValuesPerLine, int numberOfBytesToRead, BinaryReader br, byte[] firstFourBytes)
        {
            string messageString = "Input file " + Path.GetFileName(inputFileFullPath) + " is not tokenized BBC BASIC. ";
            byte[] fileContents = br.ReadBytes(numberOfBytesToRead);
            int fileSize = fileContents.Length;
            bool thisIsAPlainTextFile = true;
            int byteIndex = 0;
            // Decide if this is a text file based on control characters - supporting with a hand over to TAB being okay
            foreach (byte contentsByte in fileContents)
            {
                // By default we're assuming plain text
                if (Char.IsControl((Char)contentsByte) && contentsByte != 0x09 && contentsByte != 0x0d && contentsByte != 0x0a && contentsByte != 0x9c)
                {
                    // Apart from TAB (0x09), line feed (0x0a), carriage return (0x0d) and 0x9c any control character means the file is not a text file
                    thisIsAPlainTextFile = false;
                    break;
                }
                byteIndex++;
            }
            // Default to pause/indent bytes as something that mark a file as binary, but check for BBC data files as a special class of binary file
            if (thisIsAPlainTextFile)
            {
                messageString += "It appears to be a plain text file";
                WriteLine(messageString, highlightColour, outputFormat, OutputFork.ForkToStderr);
                WriteLine(System.Text.Encoding.ASCII.GetString(fileContents), BBCUtils.quoteColour, outputFormat);
            }
            // If this is a valid data file we can stream the data version of the output, and avoid needing to read the entire file as the simple
            // file format makes EOF detectable
            else if (IsValidBBCDataFile(br))
            {
                messageString += "It appears to be a BBC BASIC PRINT# data file";
                WriteLine(messageString, highlightColour, outputFormat, OutputFork.ForkToStderr);
                ReadDataFileAndWriteToOutput(inputFileFullPath, outputFormat, escapeControlCodes, false, br, out byteIndex);
            }
            // This is a non-specific binary file, so delegate to the binary escaper
            else
            {
                messageString += ($"Instead of 0x0D it begins with 0x{firstFourBytes[0]:X2}");
                WriteLine(messageString, highlightColour, outputFormat, OutputFork.ForkToStderr);
                WriteByteArrayInBasicProgramAstEscapedString(outputFormat, numberOfEscapedBinaryValuesPerLine, ref fileContents);
            }
            // The size returned is the number of bytes read, which is at most numberOfBytesToRead.
            WriteLine("BBCBasicToText: processed " + CurrentInputXofNFile + ", " + inputFileFullPath, informationalColour, outputFormat, OutputFork.ForkToStderr);
            // Return the size of the file
            return fileSize;
        }

        // Function to identify the file as BBC BASIC and to return which dialect of BASIC it is
        public static BasicFileFormat DetectBasicDialect(BinaryReader br, out byte[] firstFourBytes)
        {
            BasicFileFormat fileFormat = BasicFileFormat.Invalid;
            // Zero and populate
            br.BaseStream.Position = 0;
            firstFourBytes = br.ReadBytes(4);
            br.BaseStream.Position = (br.BaseStream.Length - 4);
            byte[] lastFourBytes = br.ReadBytes(4);
            // Does this look like a Windows/SDL version
            if (lastFourBytes[0] == 0x0d && lastFourBytes[1] == 0x00 && lastFourBytes[2] == 0xff && lastFourBytes[3] == 0xff)
            {
                fileFormat = BasicFileFormat.WindowsOrSDL;
                // If the file was saved without line numbers later versions of SDL and Windows BBC Basic will read it with LIST ON
                // Being able to LIST ON and save with LIST ON are optional microstatements that must be present for this to work properly, but otherwise
                // this just looks like an unrunnable file, without false positives
                if (firstFourBytes[1] == 0x0 && firstFourBytes[2] == 0x00)
                {
                    fileFormat = BasicFileFormat.WindowsOrSDLWithoutLineNumbers;
                }
            }
            // Does this look like an Acorn version, if not declare the file invalid
            else if (firstFourBytes[0] == 0x0d)
            {
                fileFormat = BasicFileFormat.Acorn;
            }
            // Reset stream position to zero
            br.BaseStream.Position = 0;
            return fileFormat;
        }

        public static int ReadDataFileAndWriteToOutput(string inputFileFullPath, FileFormat outputFormat, bool escapeControlCodes, bool forceDataValid, BinaryReader br, out int totalBytesRead)
        {
            int lineNumber = 0;
            totalBytesRead = 0;
            int valuesOnLine = 0;
            // When forceDataValid is set, the structure check is skipped and unknown tags are
            // tolerated instead of ending the loop.
            bool b_thisIsAValidBBCDataFile = forceDataValid || IsValidBBCDataFile(br);
            // Only bother given data structure is valid
            if (b_thisIsAValidBBCDataFile)
            {
                br.BaseStream.Position = 0;
                int length_of_file = (int)br.BaseStream.Length;
                int fileByteIndex = 0;
                try
                {
                    ConsoleColor wordColour = ConsoleColor.White;
                    // Read out file details as the extracting them's done a second time
                    do
                    {
                        // Bump line number
                        lineNumber++;
                        valuesOnLine++;
                        byte indicator = br.ReadByte(); fileByteIndex++;
                        switch (indicator)
                        {
                            case 0x00:
                                byte str_len = br.ReadByte(); fileByteIndex++;
                                // A string longer than 12 characters would not fit the 12-wide
                                // column, so it starts a new output line and fills the row.
                                if (str_len > 12)
                                {
                                    if (valuesOnLine != 1)
                                    {
                                        WriteLine("", wordColour, outputFormat);
                                    }
                                    valuesOnLine = 4;
                                }
                                // Write the label
                                WriteString(string.Format("{0,5}: ", lineNumber), wordColour = lineNumberColour, outputFormat);
                                WriteString("String: ", informationalColour, outputFormat);
                                // The string length is limited to one byte, so a string holds at
                                // most 255 bytes.
                                byte[] strBytes = br.ReadBytes(str_len);
                                fileByteIndex += str_len;
                                // Data file values are stored in reverse byte order, so each value
                                // is flipped before it is decoded.
                                Array.Reverse(strBytes, 0, strBytes.Length);
                                if (escapeControlCodes)
                                {
                                    strBytes = ReplaceIllegalBytesWithOtherCharacter(strBytes);
                                }
                                // Bytes are decoded as UTF-8, so bytes of 0x80 and above that do
                                // not form valid sequences show up as U+FFFD.
                                string str = Encoding.UTF8.GetString(strBytes);
                                WriteString(string.Format("{0,12}", str), wordColour = quoteColour, outputFormat);
                                break;
                            case 0x01:
                            case 0x40:
                                WriteString(string.Format("{0,5}: ", lineNumber), wordColour = lineNumberColour, outputFormat);
                                WriteString("   Int: ", informationalColour, outputFormat);
                                byte[] intBytes = br.ReadBytes(4);
                                fileByteIndex += 4;
                                Array.Reverse(intBytes, 0, intBytes.Length);
                                // After the reversal the bytes are little-endian; e.g. 01 00 00 00
                                // gives 1. The top byte multiplication can overflow into a
                                // negative int.
                                int i = intBytes[0] + 0x100 * intBytes[1] + 0x10000 * intBytes[2] + 0x1000000 * intBytes[3];
                                WriteString(string.Format("{0,12}", i), wordColour = remColour, outputFormat);
                                break;
                            case 0xff:
                                WriteString(string.Format("{0,5}: ", lineNumber), wordColour = lineNumberColour, outputFormat);
                                WriteString(" Float: ", informationalColour, outputFormat);
                                byte[] floatBytes = br.ReadBytes(5);
                                fileByteIndex += 5;
                                Array.Reverse(floatBytes, 0, floatBytes.Length);
                                float f = DecodeFloat(floatBytes);
                                WriteString(string.Format("{0,12}", f), wordColour = dataLineColour, outputFormat);
                                break;
                            default:
                                if (!forceDataValid)
                                {
                                    b_thisIsAValidBBCDataFile = false;
                                }
                                break;
                        }
                        // Four values are printed on each output row.
                        if (valuesOnLine % 4 == 0)
                        {
                            valuesOnLine = 0;
                            WriteLine("", wordColour, outputFormat);
                        }
                    } while (b_thisIsAValidBBCDataFile && fileByteIndex < length_of_file);
                    // If we didn't just wrote two values, a string then a number, put a newline at the end to process the values into lines
                    if (valuesOnLine < 4)
                    {
                        WriteLine("", wordColour, outputFormat);
                    }
                }
                catch (Exception ex)
                {
                    // When an exception occurs the method returns 0 as the line count.
                    lineNumber = 0;
                    WriteLine("File " + inputFileFullPath + " does not appear to be a valid BBC BASIC PRINT# data file\n" + ex.Message, exclusionDetailColour, outputFormat, OutputFork.ForkToStderr);
                }
                finally
                {
                    br.BaseStream.Position = 0;
                }
                totalBytesRead = fileByteIndex;
            }
            return lineNumber;
        }

        public static bool IsValidBBCDataFile(BinaryReader br)
        {
            bool validFooterFound = true;
            int lineNumber = 0;
            int fileByteIndex = 0;
            br.BaseStream.Position = 0;
            // The length is cast to int, so files beyond 2 GB are not covered.
            int length_of_file = (int)br.BaseStream.Length;
            try
            {
                // An int constant assumes what an int is on a 8, 16, 32, 64 and x-bit machine, but the 8-, 16- and 32-bit machine information
                // is always represented by the 0x01 indicator and preceding 32-bit value
                do
                {
                    lineNumber++;
                    byte indicator = br.ReadByte(); fileByteIndex++;
                    switch (indicator)
                    {
                        case 0x00:
                            byte str_len = br.ReadByte(); fileByteIndex++;
                            br.BaseStream.Position += str_len; fileByteIndex += str_len;
                            break;
                        case 0x01:
                        case 0x40:
                            br.BaseStream.Position += 4; fileByteIndex += 4;
                            break;
                        case 0xff:
                            br.BaseStream.Position += 5; fileByteIndex += 5;
                            break;
                        default:
                            // Any other tag means the stream is not a data file, and the walk
                            // stops.
                            validFooterFound = false;
                            break;
                    }
                } while (validFooterFound && fileByteIndex < length_of_file);
                // The values must end exactly at the end of the file
                validFooterFound = validFooterFound ? length_of_file == fileByteIndex : validFooterFound;
            }
            catch (Exception)
            {
                validFooterFound = false;
            }
            finally
            {
                // The position goes back to 0 on every path, so a later reader starts from the
                // first byte.
                br.BaseStream.Position = 0;
            }
            return validFooterFound;
        }

        private static float DecodeFloat(byte[] floatingPointData)
        {
            // The first byte after the reversal is the exponent, stored with an excess-128 bias.
            int exponent = floatingPointData[0] - 128;
            // The top bit of the first mantissa byte holds the sign, which frees it to be replaced
            // by the implied leading 1.
            int sign = (floatingPointData[1] & 128) != 0 ? -1 : 1;
            int valueInLog = (floatingPointData[1] & 127) | 128;
            uint binaryGroup1 = floatingPointData[2];
            uint binaryGroup2 = floatingPointData[3];
            uint binaryGroup3 = floatingPointData[4];
            // Assembles a 32-bit mantissa with the implied top bit forced on, then scales by
            // 2^(exponent-32); e.g. bytes 81 00 00 00 00 give exponent 1, mantissa 0x80000000, so
            // 2^31 * 2^-31 = 1.
            float result = (float)(uint)((valueInLog * 16777216) + (int)(binaryGroup1 * 65536) + (int)(binaryGroup2 * 256) + (int)binaryGroup3) * (float)Math.Pow(2.0, exponent - 32);
            if (sign < 0)
            {
                result = -result;
            }
            return result;
        }

        /// <summary>
        /// Each control byte is swapped for the low byte of the replacement character, and the
        /// result has the same length as the input.
        /// </summary>
        public static byte[] ReplaceIllegalBytesWithOtherCharacter(byte[] stringAsBytes, char replacementCharacter = '�')
        {
            // Default to "Replacement" U+FFFD
            byte[] strBytesClean = new byte[stringAsBytes.Length];
            int characterIndex = 0;
            foreach (byte currentByte in stringAsBytes)
            {
                if (Char.IsControl((Char)currentByte))
                {
                    // The default U+FFFD truncates to 0xFD, and U+00B7 gives 0xB7, so what the
                    // caller gets depends on how it decodes the bytes.
                    strBytesClean[characterIndex++] = (byte)replacementCharacter;
                }
                else
                {
                    strBytesClean[characterIndex++] = currentByte;
                }
            }
            return strBytesClean;
        }

        public static bool FileInfoMatchesLists(string[] directoryList, string[] matchSubstringList, BBCFileInfo fileInfoToTest, ref string? matchingListItems)
        {
            bool informationReturned = false;
            matchingListItems = "";
            // Format files for matching and convert any strings with wildcards to regular expressions  
            if (matchSubstringList != null)
            {
                foreach (string matchString in matchSubstringList)
                {
                    string matchRegEx = ConvertWildCardToRegularExpression(matchString);
                    // A name matches if it fits the wildcard pattern or contains the text as it
                    // is, ignoring case.
                    if (Regex.IsMatch(fileInfoToTest.fileName, matchRegEx, RegexOptions.IgnoreCase) || fileInfoToTest.fileName.Contains(matchString, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Return this is a match and store information about the match with the BBC notation for the folder..filename format
                        if (directoryList.Length != 0)
                        {
                            foreach (string directory in directoryList)
                            {
                                // With directory filters, only matches in a listed directory
                                // count, and the last matching pattern and directory pair wins.
                                if (directory == fileInfoToTest.directory)
                                {
                                    informationReturned = true;
                                    matchingListItems = directory + '.' + matchString;
                                }
                            }
                        }
                        // This is a hierarchial disk without an explicit directory filter
                        else
                        {
                            informationReturned = true;
                            matchingListItems = matchString;
                        }
                    }
                }
            }
            return informationReturned;
        }

        public static bool StringMatchesOneInList(string[] matchSubstringList, string stringToTest, out string firstMatchingListItem)
        {
            bool informationReturned = false;
            firstMatchingListItem = "";
            // Format files for matching and convert any strings with wildcards to regular expressions  
            if (matchSubstringList != null)
            {
                foreach (string matchString in matchSubstringList)
                {
                    string matchRegEx = ConvertWildCardToRegularExpression(matchString);
                    if (Regex.IsMatch(stringToTest, matchRegEx, RegexOptions.IgnoreCase) || stringToTest.Contains(matchString, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Return this is a match and stop at the first match
                        informationReturned = true;
                        firstMatchingListItem = matchString;
                        break;
                    }
                }
            }
            return informationReturned;
        }

        public static string ConvertWildCardToRegularExpression(string stringWithWildCards)
        {
            // The pattern is anchored only at the end, so "*.BAS" also matches names with text in
            // front; e.g. "A?" gives "A.$".
            return Regex.Escape(stringWithWildCards).Replace(@"\?", ".").Replace(@"\*", ".*") + "$";
        }

        public static FileFormat GetFileFormatFromExtension(string outputFilePath)
        {
            FileFormat outputFormat = FileFormat.PlainText;
            if (outputFilePath != null && outputFilePath != "")
            {
                string fileExtension = Path.GetExtension(outputFilePath);
                // Any extension whose first three letters after the dot are HTM, such as .htm or
                // .html, selects HTML. The extension ".htm" qualifies because its length is 4.
                if (fileExtension.Length > 3 && fileExtension.Substring(1, 3).Contains("HTM", StringComparison.InvariantCultureIgnoreCase))
                {
                    outputFormat = FileFormat.HTML;
                }
                else if (fileExtension.Length > 6 && fileExtension.Substring(1, 6).Contains("BBCODE", StringComparison.InvariantCultureIgnoreCase))
                {
                    outputFormat = FileFormat.BBCode;
                }
            }
            return outputFormat;
        }

        public static string GenerateSafeOutputFileNameAndExtensionFromWildcard(string outputFilePath, string nextInputFileNameAndExtension, FileFormat outputFormat, out string outputFileFolder, out bool outputIsWildcard)
        {
            // Detect whether the output is a wildcard
            outputIsWildcard = outputFilePath.Contains('*') || outputFilePath.Contains('?');
            // Infer the output folder from the output decoration
            outputFileFolder = Path.GetDirectoryName(outputFilePath) ?? @".\";
            // Infer the output file name given the wildcard is the name of the current input
            string outputFileName = Path.GetFileName(outputFilePath);
            string outputFileNameNoExtension = Path.GetFileNameWithoutExtension(outputFilePath);
            // The extension always comes from the output format, so a user-given extension is
            // replaced.
            string outputFileExtension = (outputFormat == FileFormat.BBCode) ? ".bbcode" : (outputFormat == FileFormat.HTML) ? ".html" : ".txt";
            if (!outputIsWildcard)
            {
                // A path that ends in a separator has no file name, so the input name plus the
                // format extension is used.
                if (outputFileName.Length == 0)
                {
                    outputFileName = nextInputFileNameAndExtension + outputFileExtension;
                }
                else
                {
                    outputFileName = outputFileNameNoExtension + outputFileExtension;
                }
            }
            // A wildcard in the file name part takes its name from the current input
            else if (outputFileExtension == "" || outputFileName.Contains('*') || outputFileName.Contains('?'))
            {
                // Generate a new file name in the output folder using the name of the current input with a txt, html, or bbcode extension
                outputFileName = nextInputFileNameAndExtension + outputFileExtension;
            }
            return Path.Join(outputFileFolder, outputFileName);
        }

        /// <summary>
        /// Reads the two-sector DFS catalogue: sector 0 holds the title and the names, sector 1
        /// holds the rest of the title, the counts and the addresses.
        /// </summary>
        public static BBCFileInfo[] ReadDFSCatalog(BinaryReader br, string filenameAndExtension, string[] directoryList, int numSides, int side, bool dumpCatalogSectors, FileFormat outputFormat, out string diskTitle, out List<string> fileListAsStrings)
        {
            diskTitle = "";
            fileListAsStrings = new List<string>();
            // Is this a normal format DFS disk
            string drive = side == 0 ? "0" : "2";
            byte[] catalogSectorZero = new byte[1];
            byte[] catalogSectorOne = new byte[1];
            // Is this a double sided format DFS disk
            // Each sector is 256 bytes, and a track has 10 sectors, so 2560 into the first side is the start of the second side
            // In practice interleaved disks are used, but for now only non-interleaved disks are supported
            if (numSides == 2 && side == 1)
            {
                // For the second side of a double-sided image the catalogue is taken from the
                // start of the second track slot, 10 * 256 = 2560 bytes in. This matches the
                // per-track interleaving used by CalculateOffsetInDiskImage.
                br.BaseStream.Position = BytesPerSector * SectorsPerTrack;
            }
            catalogSectorZero = br.ReadBytes(BytesPerSector);
            catalogSectorOne = br.ReadBytes(BytesPerSector);
            // An image too short to hold both catalogue sectors gives an empty list, and the out
            // values keep their defaults.
            if (catalogSectorZero.Length < BytesPerSector || catalogSectorOne.Length < BytesPerSector)
            {
                return [];
            }
            // Prepare to decode using LATIN-1 / ISO8859-1, create a byte array of what will be needed for the Encoding
            byte[] rawDiskNameBytes = new byte[12];
            // Stipulate a replacement character where the entity is not valid for Latin-1, default to (Unicode character 'MIDDLE DOT' (U+00B7) U+00B7)
            char replacementCharacter = '·';
            // Copy the first 8 bytes from the first part of the disk name
            Buffer.BlockCopy(catalogSectorZero, 0, rawDiskNameBytes, 0, 8);
            // Copy the second 4 bytes from the second part of the name
            Buffer.BlockCopy(catalogSectorOne, 0, rawDiskNameBytes, 8, 4);
            // Deal with output restrictions specific to the output format before decoding the catalog entry entries
            if (outputFormat == FileFormat.PlainText)
            {
                rawDiskNameBytes = ReplaceIllegalBytesWithOtherCharacter(rawDiskNameBytes, replacementCharacter);
            }
            // The title is escaped for HTML where it is written, like all other text
            diskTitle = Encoding.Latin1.GetString(rawDiskNameBytes, 0, 12);
            // If the user wants smarter output for sector dumps on catalogue sectors
            if (dumpCatalogSectors)
            {
                DumpSector(filenameAndExtension, outputFormat, diskTitle, drive, 0, 0, 0, catalogSectorZero);
                DumpSector(filenameAndExtension, outputFormat, diskTitle, drive, 1, 0, 1, catalogSectorOne);
                WriteLine("", informationalColour, outputFormat);
            }
            // Display meta information about the disk
            string[] bootOptionString = ["off", "LOAD", "RUN", "EXEC"];
            // Bits 4 and 5 of byte 6 give the boot option from 0 to 3, so the index into the four
            // strings always lands inside the array.
            int bootOption = (catalogSectorOne[6] & 0x30) >> 4;
            // Write the disk title, cycle number, boot option and directories
            WriteLine($"{diskTitle,-12} ({catalogSectorOne[4]:D2})", highlightColour, outputFormat);
            WriteLine($"Drive {drive,1}             Option {bootOption,1} ({bootOptionString[bootOption]})", highlightColour, outputFormat);
            WriteLine($"Dir. :{drive,1}.$           Lib. :0.$\n", highlightColour, outputFormat);
            // Generate a list of BBCFileInfo - 1 sector has 32 FCBs in it, but this sector can be shared with the loft on a 40-track Opus disk
            int FCBsInSector = catalogSectorOne[5] >> 3;
            BBCFileInfo[] BBCFiles = new BBCFileInfo[FCBsInSector];
            List<string> rootFileStrings = new List<string>();
            List<string> libraryFileStrings = new List<string>();
            int numFiles = 0;
            for (int fileIndex = 0; fileIndex < FCBsInSector; fileIndex++)
            {
                // A Catalog entry is directory, filename, or a locked indicator, and so handled in two parts
                // Get filename, which is held in the first sector before a directory character for each FCB
                byte[] thisCatalogEntry = new byte[8];
                // Names start after the first 8 bytes of the title, so entry n sits at 8*(n+1) in
                // sector 0.
                Buffer.BlockCopy(catalogSectorZero, 8 * (fileIndex + 1), thisCatalogEntry, 0, 8);
                // Replace any control characters in the entry
                thisCatalogEntry = ReplaceIllegalBytesWithOtherCharacter(thisCatalogEntry, replacementCharacter);
                // Get the next entry's directory and locked status bytes and convert their 'lock' bits into a flag
                byte directoryAndLockedStatus = thisCatalogEntry[7];
                bool locked = (directoryAndLockedStatus & 0x80) != 0;
                string directory = Convert.ToChar((byte)(directoryAndLockedStatus & 0x7F)).ToString();
                // Decode file name, in the first 7 bytes, without the spaces that pad it
                string filename = Encoding.Latin1.GetString(thisCatalogEntry, 0, 7).TrimEnd();
                // Extract the load address, execution address, and file length
                byte[] littleEndianWord = new byte[2];
                // The sector 1 fields for entry n begin at 8 + 8n as little-endian words for load,
                // exec and length, then a byte of high bits, then the start sector.
                Buffer.BlockCopy(catalogSectorOne, 8 + 8 * fileIndex, littleEndianWord, 0, 2);
                int loadAddress16Bit = 256 * littleEndianWord[1] + littleEndianWord[0];
                Buffer.BlockCopy(catalogSectorOne, 8 + 8 * fileIndex + 2, littleEndianWord, 0, 2);
                int executionAddress16Bit = 256 * littleEndianWord[1] + littleEndianWord[0];
                Buffer.BlockCopy(catalogSectorOne, 8 + 8 * fileIndex + 4, littleEndianWord, 0, 2);
                int fileLength16Bit = 256 * littleEndianWord[1] + littleEndianWord[0];
                // Now deal with the additional high-order bits for the above used in the Watford, Opus DDOS and Solidisk File systems
                byte[] additionalAddressInformationHalfByte = new byte[1];
                Buffer.BlockCopy(catalogSectorOne, 8 + 8 * fileIndex + 6, additionalAddressInformationHalfByte, 0, 1);
                // Use the Load Address bits from the last byte to calculate three bytes for the load address
                int loadAddressLast4Bits = (additionalAddressInformationHalfByte[0] & 0x0c);
                loadAddressLast4Bits = (loadAddressLast4Bits != 0) ? 0xff << 16 : 0;
                loadAddress16Bit += loadAddressLast4Bits;
                // Use the Execution Address byte to do the same for the execution address
                int executionAddressLast4Bits = (additionalAddressInformationHalfByte[0] & 0xc0);
                executionAddressLast4Bits = (executionAddressLast4Bits != 0) ? 0xff << 16 : 0;
                executionAddress16Bit += executionAddressLast4Bits;
                // Finally, handle the Length and Start Sector bits
                int fileLengthLast4Bits = (additionalAddressInformationHalfByte[0] & 0x30);
                // Bits 4 and 5 become bits 16 and 17 of the length; e.g. 0x30 adds 0x30000.
                fileLengthLast4Bits <<= 12;
                fileLength16Bit += fileLengthLast4Bits;
                // 10 bits of Start sector are made up from everything held in the 8th byte
                byte[] startSectorLowByte = new byte[1];
                Buffer.BlockCopy(catalogSectorOne, 8 + 8 * fileIndex + 7, startSectorLowByte, 0, 1);
                // Bits 0 and 1 are bits 8 and 9 of the start sector, which gives a range of 0 to
                // 1023.
                int bits910 = (additionalAddressInformationHalfByte[0] & 0x03);
                bits910 <<= 8;
                int startSector10Bits = startSectorLowByte[0] + bits910;
                // Handle the directory check here, skipping this file if its directory is not in the lsit of directories in which the user wants files
                int offsetInDiskImage = CalculateOffsetInDiskImage(numSides, side, startSector10Bits, out int track, out int sectorOnTrack);
                // When a directory filter is set, a file outside it is reported and left out, so
                // the returned array can be shorter than FCBsInSector.
                if (directoryList.Length != 0 && !StringMatchesOneInList(directoryList, directory, out _))
                {
                    WriteString($"File :{drive}.{directory}.{filename} skipped, no match with directory list: ", directoryDetailColour, outputFormat, OutputFork.ForkToStderr);
                    WriteLine(DirectoriesAsSpaceSeparatedString(directoryList), directoryDetailColour, outputFormat, OutputFork.ForkToStderr);
                }
                // No need to filter for directory, or this is a match - process the file
                else
                {
                    BBCFiles[numFiles] = new BBCFileInfo(side, directory, filename, locked, loadAddress16Bit, executionAddress16Bit, fileLength16Bit, startSector10Bits, offsetInDiskImage);
                    // Prepare a string version of a file reference for output
                    string fileString = $"{BBCFiles[numFiles].directory,1}.{BBCFiles[numFiles].fileName,-7} {BBCFiles[numFiles].lockStatus,1}";
                    // Files in the $ directory go to the front of the list
                    if (directory == "$")
                    {
                        rootFileStrings.Add(fileString);
                    }
                    // Otherwise just add to the list
                    else
                    {
                        libraryFileStrings.Add(fileString);
                    }
                    numFiles++;
                }
            }
            // Slices off the unused slots that filtered-out files left at the end.
            BBCFileInfo[] BBCFilesWithDirectoryFilter = BBCFiles[..numFiles];

            rootFileStrings.Sort();
            libraryFileStrings.Sort();
            // Root ($) files come first, sorted, and then the other directories, sorted.
            fileListAsStrings = rootFileStrings;
            fileListAsStrings.AddRange(libraryFileStrings);
            return BBCFilesWithDirectoryFilter;
        }

        public static void DumpSector(string diskFileName, FileFormat outputFormat, string diskTitle, string drive, int sectorNumber, int trackOnDisk, int sectorOnTrack, byte[] dataForSector) 
        {
            // The header shows the track and sector in decimal and the logical sector number in
            // hex.
            WriteLine($"{Path.GetFileName(diskFileName),-12} - {diskTitle,12} :{drive} T{trackOnDisk:D2}/S{sectorOnTrack:D2} ({sectorNumber:x3})", highlightColour, outputFormat);
            int startOfForcedHex = BytesPerSector;
            // Past its first four bytes, the end of the disk title, sector 1 holds numbers, so they are shown in hex
            if (sectorNumber == 1)
            {
                startOfForcedHex = 4;
            }
            BBCUtils.WriteBinaryDataAsEscapedString(outputFormat, 32, ref dataForSector, startOfForcedHex);
        }

        /// <summary>
        /// Converts a logical sector into a byte offset. Double-sided images alternate tracks
        /// between the sides, track 0 of side 0 then track 0 of side 1, and so on.
        /// </summary>
        public static int CalculateOffsetInDiskImage(int numSides, int side, int sector, out int track, out int sectorOnTrack)
        {
            // Get the track using the 10 sectors on a track in the image and keeping publicly visible
            track = sector / SectorsPerTrack;
            // Work out were we are on the track
            sectorOnTrack = sector % SectorsPerTrack;
            // Calculate byte offset in the disk image
            int offset;
            // If this is a single sided disk sector is the first number we use because right-side up and wrong-side up disks are identical
            if (numSides == 1)
            {
                offset = sector * BytesPerSector;
            
            }
            // Work out start of track from sector
            // For Double-sided disks the second byte onwards is either the first sector on the same track in the other side, or
            // the first sector after the first 10 sectors on the same side (not wrapping into the upper side's tracks)
            else
            {
                // In a double-sided image the track slot is 2*track+side; e.g. sector 23 on side 1
                // gives slot 5, which is (5*10+3)*256 = 13568.
                offset = (track*2)+side;
                // Don't move onto the next track if sector is still on the current track
                offset *= SectorsPerTrack;
                offset += (sector % SectorsPerTrack);
                // Convert to byte index from sector index
                offset *= BytesPerSector;
            }
            return offset;
        }

        public static void DumpDiskImage(BinaryReader br, string diskFileName, DiskType diskType, int numTracks, string[] diskTitles, FileFormat outputFormat)
        {
            int length_of_file = (int)br.BaseStream.Length;
            // This is arbitrary as it relates to validation of user input rather than BBC's data structures
            if (length_of_file > 320 * SectorsPerTrack * BytesPerSector)
            {
                WriteLine($"File seems too big at {length_of_file} bytes: {diskFileName} ", informationalColour, outputFormat, OutputFork.ForkToStderr);
                return;
            }
            // The whole image is read from its start, wherever the catalogue reads left the reader
            br.BaseStream.Position = 0;
            byte[] fileContents = br.ReadBytes(length_of_file);
            int fileSize = fileContents.Length;
            // Default to a single sided disk image - note that these are all sided the right way up so there is no code to test for the 'upside-down' bit e.g. like there is for MOD objects
            int numSides = (diskType == DiskType.SSD) ? 1 : 2;
            // Check that the file is at least as big as the number requested by the user
            if ((numTracks * SectorsPerTrack * BytesPerSector) > fileSize)
            {
                int actualNumTracks = fileSize / (SectorsPerTrack * BytesPerSector);
                WriteLine($"This image appears to only have {actualNumTracks} tracks, and not {numTracks}", informationalColour, outputFormat, OutputFork.ForkToStderr);
                numTracks = actualNumTracks;
            }
            // The 81 backspaces move the cursor back over the 82-character bar, so the ▓ marks
            // written for each track overwrite the ░ cells.
            string deleteProgressReport = new string('\b', 81);
            // Copy each sector to a byte array and pass that back to the sector dumper
            for (int side = 0; side < numSides; side++)
            {
                string drive = side == 0 ? "0" : "2";
                WriteErrorLine($"Dumping disk {drive} - {numTracks} tracks - {SectorsPerTrack} sectors per track - {((numSides > 1) ? "Double" : "Single")} sided", ConsoleColor.White);
                if (OutputIsRedirectedToFile())
                {
                    WriteErrorString("[░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░░]" + deleteProgressReport, informationalColour);
                }
                for (int track = 0; track < numTracks; track++)
                {
                    if (OutputIsRedirectedToFile())
                    {
                        WriteErrorString("▓", lineNumberColour);
                    }
                    for (int trackSectorIndex = 0; trackSectorIndex < SectorsPerTrack; trackSectorIndex++)
                    {
                        // Calculate the sector from the track
                        int sector = ((track * SectorsPerTrack) + trackSectorIndex);
                        // Calculate offset in file from sectors and number of sides etc.
                        int offset = CalculateOffsetInDiskImage(numSides, side, sector, out int trackOnDisk, out int sectorOnTrack);
                        // If there isn't an offset, come out of the loop
                        if (offset >= fileSize)
                        {
                            track = numTracks;
                            break;
                        }
                        // Copy the sector's worth of data
                        int endOffset = offset + BytesPerSector;
                        if (endOffset <= fileSize)
                        {
                            byte[] dataForSector = fileContents[offset..endOffset];
                            // Dump each sector
                            DumpSector(diskFileName, outputFormat, diskTitles[side], drive, sector, trackOnDisk, sectorOnTrack, dataForSector);
                        }
                        // Term if short of a sector's worth of data
                        else
                        {
                            track = numTracks;
                            break;
                        }
                    }
                }
                WriteErrorLine("", ConsoleColor.White);
            }
            WriteErrorLine("Finished dumping disk image\n", ConsoleColor.White);
        }

        /// <summary>
        /// Exposes the shared map, which stays empty until PopulateTokenToKeywordMaps has run.
        /// </summary>
        public static Dictionary<Tuple<byte, byte, byte>, string> DeTokenizeMap => deTokenizeMap;
        
        public static Dictionary<string, Tuple<byte, byte, byte>> TokenizeMap => tokenizeMap;

        public static void PopulateTokenToKeywordMaps()
        {
            // The map is filled only once. A second call is skipped because Dictionary.Add would
            // throw on duplicate keys.
            if (deTokenizeMap.Count == 0)
            {
                // Create an efficient structure to lookup 1- 2- and 3-byte sequences that represent a complex BBC BASIC token in Stardot
                foreach (TokenEntry token in tokenList)
                {
                    Tuple<byte, byte, byte> keyForMap = new Tuple<byte, byte, byte>(token.token1, token.token2, token.token3);
                    string keyword = token.keyword;
                    // Every key in the token list has to be unique, because Add throws on a
                    // repeated three-byte key.
                    deTokenizeMap.Add(keyForMap, keyword);
                    // Keep only the first token sequence for keywords that appear more than once
                    tokenizeMap.TryAdd(keyword, keyForMap);
                }
                tokenMapPopulated = true;
            }
        }

        public static void DisplayHelpMessage(string helpString)
        {
            // Write the help text to standard error
            WriteErrorLine(helpString, ConsoleColor.White);
        }
    }
}
