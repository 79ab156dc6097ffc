// Ignore Spelling: asii

using System;
using System.Collections.Generic;
using System.IO;
using BBCMicroLibrary;

/// <summary>
/// Converts files written by BBC BASIC's PRINT# into plain text, BBCode or HTML, or dumps any file
/// as hex or escaped ASCII. Main hands the raw arguments to ParseCommandLine, passes its verdict
/// and message to BBCUtils together with ShowHelp, then expands the input specification into a file
/// list. Each file is then filtered, matched to an output file (checking for overwrites), read
/// through a BinaryReader and passed to one of three BBCUtils writers. The loop keeps counters that
/// feed the closing summary, and it collects newly created output files so they can be opened in a
/// browser. Most console and file output goes through BBCUtils, which also tracks the current
/// output destination and the "file X of N" text.
/// </summary>
class BBCDataFileToText
{
    /// <summary>
    /// Width passed to both dump writers, so each dumped row covers this many bytes of the input
    /// file.
    /// </summary>
    private const int CharactersPerLine = 32;

    /// <summary>
    /// Argument parsing and validation must come first, because every later step reads the flags
    /// and paths it produces through the out parameters.
    /// </summary>
    static void Main(string[] args)
    {
        // Some out values, such as suppressLineNumbers and suppressIndent, are parsed but not read
        // again in Main.
        ArgumentValidity argumentValidity = ParseCommandLine(args, out string inputFilePath, out string outputFilePath,
                                                             out FileFormat outputFormat,
                                                             out bool suppressLineNumbers, out bool escapeControlCodes,
                                                             out bool suppressIndent,
                                                             out bool recurseSubdirectoriesForWildcards,
                                                             out bool promptBeforeOverwriting,
                                                             out bool openOutputFilesInBrowser, out bool forceDataValid,
                                                             out bool hexDump, out bool asciiDump,
                                                             out string[] exclusionSubstringList,
                                                             out string errorMessageDetail);

        // The ShowHelp delegate is passed in so BBCUtils can show the usage text when the parse
        // result is not valid, for example after --help or an unknown qualifier.
        BBCUtils.CheckArgParseResultsAndSaveEnvironment(argumentValidity, errorMessageDetail,
                                                              new BBCUtils.ShowHelpDelegate(ShowHelp));

        // Program variables
        string[] inputFileList = BBCUtils.GetInputFileList(inputFilePath, FileFormat.PlainText, recurseSubdirectoriesForWildcards, out string _, out string? inputFileSpec, out string __);

        // Counters for output statistics
        int totalInputFiles = 0;
        // Ignored covers skipped extensions, declined overwrites and zero-length files, while
        // excluded covers only --exclude matches, so the two counts never overlap.
        int totalFilesIgnored = 0;
        int totalFilesExcluded = 0;
        int totalSuccessfulConversions = 0;
        // Fixed before the loop, so "X of N" messages and the "more than one file" checks use the
        // number of matches, not the number actually converted.
        int totalFiles = inputFileList.Length;

        // For displaying in the browser if needed
        List<string> listOfOutputFiles = new();

        // Adds the plural "s" unless exactly one file matched, for example "found 1 file" but
        // "found 3 files".
        BBCUtils.WriteString("\nBBCDataFileToText found " + totalFiles + " file" + (totalFiles == 1 ? "" : "s") + " matching ", BBCUtils.informationalColour, outputFormat);
        BBCUtils.WriteLine((inputFileSpec ?? ""), BBCUtils.highlightColour, outputFormat);

        BBCUtils.DisplayInputExclusionInformation(outputFormat, exclusionSubstringList);
        BBCUtils.WriteString("Escape non-printable characters: ", BBCUtils.informationalColour, outputFormat);
        // Shown in the escaped-character colour when escaping is on, so the setting's display
        // matches how escaped bytes will look.
        BBCUtils.WriteLine(escapeControlCodes + "", escapeControlCodes ? BBCUtils.escapedCharacterColour : BBCUtils.highlightColour, outputFormat);
        // Registered only after the header lines have been written, so a Ctrl+C during the
        // conversion loop is handled by BBCUtils.CtrlCHandler.
        Console.CancelKeyPress += new ConsoleCancelEventHandler(BBCUtils.CtrlCHandler);

        // Declared outside the loop, so its value carries over from one file to the next. It stays
        // false when no output path was given, because it is only set inside the output-path
        // branch below.
        bool outputFileNeedsToBeCreated = false;
        foreach (string inputFile in inputFileList)
        {
            totalInputFiles++;
            // Increments the 1-based position first, so the third of five files produces an X of N
            // text for 3 and 5, which is reused in the messages below.
            string inputXofN = BBCUtils.SetInputFileInProgress(inputFile, totalFiles, totalInputFiles);

            string inputFileNamePart = Path.GetFileName(inputFile);
            string inputFileExtension = Path.GetExtension(inputFile);

            //  Don't try and convert files with .txt or .htm because the output file must be .htm or .txt
            //  and we check the file to see if it exists because if does, overwriting is forbidden to
            //  avoid the risk of data loss
            if (FileFormat.HTML == BBCUtils.GetFileFormatFromExtension(inputFile)
                || inputFileExtension.Equals(".txt", StringComparison.InvariantCultureIgnoreCase)
                || inputFileExtension.Equals(".inf", StringComparison.InvariantCultureIgnoreCase))
            {
                // Counts as ignored rather than excluded, and no output file is opened for it.
                totalFilesIgnored++;
                BBCUtils.WriteLine("\nIgnoring input file " + inputFile, BBCUtils.exclusionDetailColour, outputFormat);
                continue;
            }

            // Matches exclusion substrings against the file name only, not the folder, so
            // --exclude=.INF skips GAME.INF in any subfolder.
            if (BBCUtils.StringMatchesOneInList(exclusionSubstringList, inputFileNamePart, out string matchingSubstring))
            {
                totalFilesExcluded++;
                BBCUtils.WriteLine("\nExcluding " + inputXofN + " due to --exclude list item \"" + matchingSubstring + "\"", BBCUtils.exclusionDetailColour, outputFormat);
                continue;
            }

            // Convert output file name if it's still a wildcard
            string outputFileName = (outputFilePath ?? "");
            // Runs only when a destination was given. With a wildcard destination such as *.html,
            // each input file gets its own output name built from the input file name.
            if (outputFilePath != null && outputFilePath != "")
            {
                // inputfile already has full path
                outputFileName = BBCUtils.GenerateSafeOutputFileNameAndExtensionFromWildcard(outputFilePath ?? ".\\", inputFileNamePart, outputFormat, out _,
                                                                   out outputFileNeedsToBeCreated);
                string fileAlreadyExistsMessage = "Skipping " + inputFileNamePart + " to avoid overwriting existing output file.";
                // FailureAction.Continue lets a failed or declined open skip this file rather than
                // end the run.
                FileCreationResult checkResult = BBCUtils.OpenOutputFileWithOverwriteChecking(promptBeforeOverwriting, outputFileName, outputFormat, "Output file", fileAlreadyExistsMessage, FailureAction.Continue);
                if (FileCreationResult.DoNotOverwrite == checkResult)
                {
                    // A declined overwrite counts as ignored, and the loop moves on without
                    // reading the input.
                    totalFilesIgnored++;
                    continue;
                }
                else if (FileCreationResult.OverwriteAll == checkResult)
                {
                    // Stop prompting and overwrite the remaining output files
                    promptBeforeOverwriting = false;
                }
            }

            // An exception in any step below is reported, and the loop goes on to the next file.
            // The finally block still runs for every path through the try block, including the
            // continue for zero-length files.
            try
            {
                BBCUtils.WriteLine("\nBBCDataFileToText: processing " + inputXofN, BBCUtils.informationalColour, outputFormat);

                using BinaryReader br = new(File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read),
                    System.Text.Encoding.ASCII);
                // An empty file is ignored before any reader is chosen. When several inputs each
                // produce their own output file, the BBCode or HTML body end is written and
                // console output is sent back to stdout before skipping. Plain text output has no
                // body end, so only the switch back applies.
                if (br.BaseStream.Length == 0)
                {
                    totalFilesIgnored++;
                    BBCUtils.WriteLine("BBCDataFileToText: Zero length file ignored: " + inputFile, BBCUtils.exclusionDetailColour, outputFormat);
                    if (outputFileNeedsToBeCreated && totalFiles > 1)
                    {
                        switch (outputFormat)
                        {
                            case FileFormat.BBCode:
                                BBCUtils.WriteBBCodeBodyEnd();
                                break;
                            case FileFormat.HTML:
                                BBCUtils.WriteHtmlBodyEnd();
                                break;
                        }

                        BBCUtils.SwitchConsoleOutputToStdout();
                    }

                    continue;
                }

                int valuesRead = 0;

                // Hex and ASCII dumps read the whole file into memory and leave valuesRead at
                // 0, so they always report the informational "not a data file" line below rather
                // than Success.
                if (hexDump)
                {
                    // Reads the whole stream into memory in one call. The length is cast to int to
                    // size the buffer, then the bytes are written in rows of CharactersPerLine as
                    // escaped hex.
                    int byteCount = (int)br.BaseStream.Length;
                    byte[] data = br.ReadBytes(byteCount);
                    BBCUtils.WriteBinaryDataAsEscapedString(outputFormat, CharactersPerLine, ref data);
                }
                else if (asciiDump)
                {
                    // Same whole-file read as the hex dump, but the bytes go to the ASCII writer,
                    // which shows printable characters as text.
                    int byteCount = (int)br.BaseStream.Length;
                    byte[] data = br.ReadBytes(byteCount);
                    BBCUtils.WriteByteArrayInBasicProgramAstEscapedString(outputFormat, CharactersPerLine, ref data);
                }
                else
                {
                    // Returns how many PRINT# values were decoded. A count of zero means the file
                    // was not recognised as a data file, which leads to the warning below.
                    // forceDataValid is passed through so a partial or corrupt file can still be
                    // decoded.
                    valuesRead = BBCUtils.ReadDataFileAndWriteToOutput(inputFile, outputFormat,
                                                     escapeControlCodes, forceDataValid, br,
                                                     out _);
                }

                // For a data-file conversion, success depends only on at least one value having
                // been decoded.
                if (valuesRead > 0)
                {
                    BBCUtils.WriteLine("BBCDataFileToText Success: " + inputXofN, BBCUtils.informationalColour, outputFormat);
                }
                else
                {
                    // Dumps are reported as informational, and data conversions that decoded
                    // nothing as warnings. The hint to try --hex or --ascii appears only when
                    // neither dump was requested.
                    BBCUtils.WriteLine("BBCDataFileToText" + (hexDump || asciiDump ? " Informational" : " Warning") + ": " + BBCUtils.CurrentInputXofNFile + ", " + inputFileNamePart + " is not BBC BASIC PRINT# data file. " + (!hexDump && !asciiDump ? "\nTry --hex or --ascii to dump as hex or ASCII" : ""), BBCUtils.highlightColour, outputFormat);
                }

                // Prints "appended to" only when no new output file was needed for this input and
                // an earlier file already succeeded, meaning this output went into the same file.
                // A trailing newline separates this file from the next, except after the last
                // file.
                BBCUtils.WriteLine("Output" + (outputFileNeedsToBeCreated || totalSuccessfulConversions == 0 ? "" : " appended to") + ": " + (BBCUtils.OutputIsRedirectedToFile() ? outputFileName : "<Console>") + (totalInputFiles < totalFiles ? "\n" : ""), BBCUtils.informationalColour, outputFormat);

                // Accumulate the output files so we can display them in the browser if needed
                if ((outputFileNeedsToBeCreated || totalSuccessfulConversions == 0)
                    && BBCUtils.OutputIsRedirectedToFile())
                {
                    // A shared output file is added only once, on the first success, while a new
                    // per-file output file is added every time. Console output is never added.
                    listOfOutputFiles.Add(outputFileName);
                }

                // Incremented for every file that reached this point without an exception,
                // including dumps and data files that decoded nothing.
                totalSuccessfulConversions++;
            }
            catch (Exception ex)
            {
                // Only the exception message is reported, and the counters are not changed, so a
                // failed file shows in none of the summary totals.
                BBCUtils.WriteLine("BBCDataFileToText Exception processing\n" + inputFile + "\nMessage:" + ex.Message, BBCUtils.exceptionDetailColour, outputFormat);
                // fall through and try next file
            }
            finally
            {
                // With several inputs and a new output file per input, this writes the BBCode or
                // HTML body end and sends console output back to stdout after each file, so the
                // next file starts its own output.
                if (outputFileNeedsToBeCreated && totalFiles > 1)
                {
                    switch (outputFormat)
                    {
                        case FileFormat.BBCode:
                            BBCUtils.WriteBBCodeBodyEnd();
                            break;
                        case FileFormat.HTML:
                            BBCUtils.WriteHtmlBodyEnd();
                            break;
                    }

                    BBCUtils.SwitchConsoleOutputToStdout();
                }
            }
        }

        if (openOutputFilesInBrowser)
        {
            // Opens only files collected above, so nothing opens when all output went to the
            // console.
            BBCUtils.StartBrowserWithFileList(listOfOutputFiles, false);
        }

        // Every matched file lands in at most one of the ignored, excluded and produced-results
        // counts. The total can also include files that threw an exception, which are in none of
        // them.
        BBCUtils.ExitAndRestoreEvironment("\nBBCDataFileToText found and processed " + totalFiles + " file" + (totalFiles == 1 ? "" : "s") + ", ignored " + totalFilesIgnored + ", excluded " + totalFilesExcluded + ", produced results for " + totalSuccessfulConversions + "\n", outputFormat);
    }

    /// <summary>
    /// Reads the arguments in order, setting flags from long qualifiers and short letter qualifiers
    /// and taking the first and second file arguments as input and output paths. It stops at the
    /// first error with Invalid and a message in errorMessageDetail. It returns ValidWithWildcards
    /// when a file argument is a wildcard, and Valid otherwise.
    /// </summary>
    private static ArgumentValidity ParseCommandLine(string[] args, out string inputFilePath, out string outputFilePath,
                                                     out FileFormat outputFormat,
                                                     out bool suppressLineNumbers, out bool escapeControlCodes,
                                                     out bool suppressIndent,
                                                     out bool recurseSubdirectoriesForWildcards,
                                                     out bool promptBeforeOverwriting,
                                                     out bool openOutputFilesInBrowser, out bool forceDataValid,
                                                     out bool hexDump, out bool asciiDump,
                                                     out string[] exclusionSubstringList,
                                                     out string errorMessageDetail)
    {
        // Variable initialization
        ArgumentValidity argumentValidity = ArgumentValidity.Valid;
        inputFilePath = "";
        outputFilePath = "";
        suppressLineNumbers = false;
        suppressIndent = false;
        // Escaping starts on and can only be turned off by --noescape or the b letter. It is
        // turned back on at the end when there is no output file.
        escapeControlCodes = true;
        recurseSubdirectoriesForWildcards = false;
        forceDataValid = false;
        openOutputFilesInBrowser = false;
        // Prompting before overwriting is the default, and only --force turns it off.
        promptBeforeOverwriting = true;
        hexDump = false;
        asciiDump = false;
        outputFormat = FileFormat.PlainText;
        exclusionSubstringList = Array.Empty<string>();
        errorMessageDetail = "";

        // Check the qualifying parameters and create inputFilePath and outputFilePath
        // Enough arguments?
        if (args.Length < 1)
        {
            // With no arguments at all, the loop below is skipped and the defaults set above are
            // returned alongside Invalid.
            errorMessageDetail = "Please specify the input file, which can use wildcards, to BBCDataFileToText.";
            argumentValidity = ArgumentValidity.Invalid;
        }
        else
        {
            //Parse each command line argument in turn, we'll process any file names at the end

            foreach (string argument in args)
            {
                // Long qualifiers are matched by prefix and without regard to case, so
                // --suppress-line-numbers matches --suppress and --open-in-browser matches --open.
                // Only --recursive and --help must match exactly.
                if (argument.StartsWith("--"))
                {
                    // All long form argument names start with '--'
                    if (argument.StartsWith("--suppress", StringComparison.InvariantCultureIgnoreCase))
                    {
                        suppressLineNumbers = true;
                    }
                    else if (argument.StartsWith("--data", StringComparison.InvariantCultureIgnoreCase))
                    {
                        forceDataValid = true;
                    }
                    else if (argument.StartsWith("--noescape", StringComparison.InvariantCultureIgnoreCase))
                    {
                        escapeControlCodes = false;
                    }
                    else if (argument.StartsWith("--noindent", StringComparison.InvariantCultureIgnoreCase))
                    {
                        suppressIndent = true;
                    }
                    else if (string.Compare(argument, "--recursive", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        recurseSubdirectoriesForWildcards = true;
                    }
                    else if (argument.StartsWith("--exclude=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (argument.Length > 10)
                        {
                            // Takes the text after the ten-character "--exclude=" prefix and
                            // splits it on commas or semicolons, so --exclude=.INF;.TXT gives
                            // ".INF" and ".TXT". A bare --exclude= leaves the list empty.
                            string parameterList = argument[10..];
                            exclusionSubstringList = parameterList.Split(new char[] { ',', ';' });
                        }
                    }
                    else if (argument.StartsWith("--force", StringComparison.InvariantCultureIgnoreCase))
                    {
                        promptBeforeOverwriting = false;
                    }
                    else if (argument.StartsWith("--ascii", StringComparison.InvariantCultureIgnoreCase))
                    {
                        asciiDump = true;
                    }
                    else if (argument.StartsWith("--hex", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hexDump = true;
                    }
                    else if (argument.StartsWith("--open", StringComparison.InvariantCultureIgnoreCase))
                    {
                        openOutputFilesInBrowser = true;
                    }
                    else if (string.Compare(argument, "--help", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // Help is signalled as Invalid with this message, which stops parsing at
                        // --help whatever follows it.
                        errorMessageDetail = "Displaying help";
                        argumentValidity = ArgumentValidity.Invalid;
                        break;
                    }
                    else
                    {
                        errorMessageDetail = "Unrecognized qualifier, " + argument;
                        argumentValidity = ArgumentValidity.Invalid;
                        break;
                    }
                }
                else if ((argument.StartsWith('/') && argument.LastIndexOf('/') == 0) || (argument.StartsWith('-') && !argument.StartsWith("--")))
                {
                    // Not a long form qualifier, individual qualifier letters can be used singly or concatenated, e.g.
                    // /r /s or /rs, which are equivalent to --recursive --suppress-line-numbers; a '/' with another '/'
                    // after it starts an absolute path
                    // All individual (short hand form) qualifiers contain just the qualifier letter
                    const string allowedIndividualQualifiers = "abenorsx";
                    // Every letter after the leading '/' or '-' must be in the allowed set, so /rs
                    // passes but /rq fails. Because of the break, qualifiers after a bad one are
                    // not examined.
                    if (!BBCUtils.OnlyContainsAllowedLetters(allowedIndividualQualifiers, argument[1..]))
                    {
                        errorMessageDetail = "Unrecognized qualifier in " + argument;
                        // An h anywhere in a rejected qualifier, such as /h or -?h, turns the
                        // error into the help request.
                        if (argument.Contains('h', StringComparison.InvariantCultureIgnoreCase))
                        {
                            errorMessageDetail = "Displaying help";
                        }

                        argumentValidity = ArgumentValidity.Invalid;
                        break;
                    }

                    // Letters are tested with Contains, so order and repeats do not matter: /xr
                    // and /rxx both set hex dump and recursion.
                    asciiDump |= argument.Contains('a', StringComparison.InvariantCultureIgnoreCase);

                    if (argument.Contains('b', StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The b letter only turns escaping off and never back on, matching
                        // --noescape.
                        escapeControlCodes = false;
                    }

                    suppressIndent |= argument.Contains('n', StringComparison.InvariantCultureIgnoreCase);
                    openOutputFilesInBrowser |= argument.Contains('o', StringComparison.InvariantCultureIgnoreCase);
                    recurseSubdirectoriesForWildcards |= argument.Contains('r', StringComparison.InvariantCultureIgnoreCase);
                    suppressLineNumbers |= argument.Contains('s', StringComparison.InvariantCultureIgnoreCase);
                    hexDump |= argument.Contains('x', StringComparison.InvariantCultureIgnoreCase);
                }
                else
                {
                    // Not an individual letter argument, one way or another it must be an input or output file, check that it exists or the path is valid
                    string currentFolder = Directory.GetCurrentDirectory();
                    // Any argument that is not a qualifier is treated as a path and resolved
                    // against the current folder, so relative paths work. A path such as /dir/file
                    // reaches here because it contains a second '/'.
                    FilePathValidity pathValidity = BBCUtils.ValidateFile((argument ?? ""), out string fullPath, currentFolder, "");
                    if (pathValidity == FilePathValidity.Exists || pathValidity == FilePathValidity.Wildcard)
                    {
                        // File exists, how shall we treat it, and can we have too many
                        if (inputFilePath == "")
                        {
                            // The first existing or wildcard path is always taken as the input.
                            // The second becomes the output, and a third is an error.
                            inputFilePath = fullPath;
                        }
                        else if (outputFilePath == "")
                        {
                            outputFilePath = fullPath;
                        }
                        else
                        {
                            errorMessageDetail = "Too many arguments: " + argument;
                            argumentValidity = ArgumentValidity.Invalid;
                            break;
                        }

                        // Willcard file found
                        if (pathValidity == FilePathValidity.Wildcard)
                        {
                            // Only records that a wildcard was seen. Later file arguments do not
                            // reset the result back to Valid.
                            argumentValidity = ArgumentValidity.ValidWithWildcards;
                        }
                    }
                    else
                    {
                        // File doesn't exist and it's not a wildcard
                        if (inputFilePath == "")
                        {
                            // File is assumed to be input, and file doesn't exist, can't do anything without input
                            errorMessageDetail = "Input file path " + argument + " does not exist or is inaccesible";
                            // The first path must exist or match a wildcard, because without input
                            // nothing can be converted.
                            argumentValidity = ArgumentValidity.Invalid;
                            break;
                        }
                        else if (outputFilePath == "")
                        {
                            // Input file exists and valid, but output file doesn't exist
                            if (pathValidity != FilePathValidity.DoesNotExist)
                            {
                                errorMessageDetail = "File path " + argument + " has valid syntax but may be nonexistent or inaccesible";
                            }
                            else
                            {
                                // A destination that does not exist yet is accepted as the output
                                // path so it can be created later.
                                outputFilePath = fullPath;
                            }
                        }
                    }

                    // Things to do with file names
                    // Determine the output format for the new file by its extension
                    outputFormat = BBCUtils.GetFileFormatFromExtension(outputFilePath);

                    // Check for wildcards in output file and replace later from input filename, trap impossible wildcards
                    string namePart = Path.GetFileNameWithoutExtension(outputFilePath);
                    string extensionPart = Path.GetExtension(outputFilePath);
                    // Rejects any output extension that contains * or ?, or that ends in "sd",
                    // ignoring case.
                    if (extensionPart.EndsWith("sd", StringComparison.InvariantCultureIgnoreCase)
                     || extensionPart.Contains('*') || extensionPart.Contains('?'))
                    {
                        errorMessageDetail = "The output file extension cannot contain wildcards to avoid the posibility of overwriting the input files.\nThe output file name part can be a wildcard, e.g. *.html would append .html to the input file name for the output.";

                        argumentValidity = ArgumentValidity.Invalid;

                        break;
                    }

                    // A name part of exactly "*" is allowed, as in *.html, while a* or any name
                    // with ? is rejected.
                    if ((namePart.Contains('*') && namePart.Length > 1) || namePart.Contains('?'))
                    {
                        errorMessageDetail = "Wildcard output must be of the form *.<extension> where <extension> contains no wildcards, for example *.html";

                        argumentValidity = ArgumentValidity.Invalid;

                        break;
                    }
                }

                // Checked after every argument, so /a and /x fail whether they come in one
                // argument or in separate ones.
                if (hexDump && asciiDump)
                {
                    errorMessageDetail = "Hex dump and ASII dump are mutually exclusive. Please use one or the other, /a (--ascii) or /x (--hex)";
                    argumentValidity = ArgumentValidity.Invalid;
                    break;
                }
            } // End of for
        }

        if (outputFilePath == "")
        {
            // Without a destination the output goes to the console, so escaping is forced back on
            // even if --noescape or b was given.
            escapeControlCodes = true;
        }

        return argumentValidity;
    }

    private static void ShowHelp()
    {
        // The option text here is the only usage text, and Main passes this method to BBCUtils as
        // the help delegate.
        BBCUtils.DisplayHelpMessage("\nBBCDataFileToText [options] source [destination]\n\nDescription:\n  The BBC Data File to Text tool converts data files, written by BBC BASIC's PRINT#, to plain text, BBCode, or HTML.\n\n  source       Specify the input file to be converted. Wildcards can be used. Input .txt or .html files are ignored.\n\n  destination  Optionally specify the output file, or console if omitted. A .html or .htm destination file produces HMTL output,\n               .bbcode produces BBCode, else it is plain text. All but plain text highlight different entities in color.\n\n  --ascii                          Do a dump of the file showing nonprintable characters as hex, else as characters.\n\n\n  --data                           Force file to be treated as valid data. Useful if partial or corrupted,\n                                   but can cause garbage to be printed as data.\n\n  --noescape                       Do not escape non-printable characters, keep as binary unless output is console. Escaped\n   /b or -b                        characters are displayed as \" xx\" where xx are the two hexadecimal digits, e.g. \" 7F\" .\n\n  --exclude=substr1[,substr2...]   For wildcard input source files, exclude matches with specified substring(s).\n                                   Use commas to separate substrings, e.g. --exclude=.INF,.TXT\n\n  --force                          Force overwriting of existing output files WITHOUT PROMPTING. Use with care!\n                                   Default prompt-before-overwrite lets you specify the first letter of Yes/No/All\n\n  --hex                            Do a hex dump of the file\n   /x\n\n  --noindent                       No auto-indentation for FOR, REPEAT, WHILE, CASE. Default is a two character indent per level.\n   /n or -n\n\n  --open-in-browser                Open all the output files in a browser window.\n   /o or -o\n\n  --recursive                      For wildcard input source file specifications, recurse into subfolders.\n   /r or -r\n\n  --suppress-line-numbers          Suppress the line numbers at the start of each line.\n   /s or -s\n\n  --help                           Display this help.");
    }
}
