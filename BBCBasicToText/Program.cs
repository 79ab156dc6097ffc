/*
 * Converts each file matched by an input path or wildcard from tokenized BBC BASIC into a listing
 * sent to the console or to output files, in plain text, HTML or BBCode chosen from the
 * destination extension. Main passes ParseCommandLine's result, its error detail and the ShowHelp
 * callback to BBCUtils.CheckArgParseResultsAndSaveEnvironment, then expands the input path into a
 * file list. For each file it skips HTML and .txt inputs and excluded names, opens the output with
 * overwrite checking, and decodes the program with BBCUtils.ReadBasicFileAndWriteToOutput. It then
 * dumps any bytes found after the program's end. Counters shared across the loop feed the closing
 * summary, and output paths gathered along the way can be opened in a browser once every file is
 * done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BBCMicroLibrary;

/// <summary>
/// Converts BBC BASIC files to plain text, redirectable to a file or the console.
/// Useful for converting .BBC files, or any other file in the tokenized format.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        // Each of these is filled by ParseCommandLine, which assigns every out parameter a default
        // before it parses anything, so all hold a value even when parsing stops early.
        string inputFilePath;
        string outputFilePath;
        FileFormat outputFormat;
        bool suppressLineNumbers;
        bool escapeControlCodes;
        IndentStyle indentStyle;
        bool recurseSubdirectoriesForWildcards;
        bool promptBeforeOverwriting;
        bool openInBrowser;
        string[] exclusionList;
        string errorMessageDetail;

        // parse the arguments
        BBCUtils.CheckArgParseResultsAndSaveEnvironment(
            ParseCommandLine(args, out inputFilePath, out outputFilePath, out outputFormat,
                                out suppressLineNumbers, out escapeControlCodes,
                                out indentStyle,
                                out recurseSubdirectoriesForWildcards,
                                out promptBeforeOverwriting, out openInBrowser, out exclusionList, out errorMessageDetail),
            errorMessageDetail, ShowHelp, false);
        // wildcard receives the pattern shown in the "found N files matching" header; the other
        // two outs are discarded here.
        var inputFileList = BBCUtils.GetInputFileList(inputFilePath, FileFormat.PlainText, recurseSubdirectoriesForWildcards,
                                                        out _, out string wildcard, out _);
        // ignored counts HTML or .txt inputs, files declined at the overwrite prompt and
        // zero-length files; excluded counts --exclude matches; outputFilesCreated counts files
        // that reached the end of the read block, including ones too short to parse.
        int inputFilesProcessed = 0, inputFilesIgnored = 0, inputFilesExcluded = 0, outputFilesCreated = 0;
        int filesFound = inputFileList.Length;
        var listOfFilesToOpenInBrowser = new List<string>();
        // The plural suffix is dropped only for exactly one file, giving "found 1 file" but "found
        // 0 files" or "found 3 files".
        BBCUtils.WriteString($"\nBBCBasicToText found {filesFound} file{((filesFound == 1) ? "" : "s")} matching ",
                                BBCUtils.informationalColour, outputFormat);
        BBCUtils.WriteLine($"{wildcard}", BBCUtils.highlightColour, outputFormat);
        BBCUtils.DisplayInputExclusionInformation(outputFormat, exclusionList);

        BBCUtils.WriteString("Escape non-printable characters: ", BBCUtils.informationalColour, outputFormat);
        BBCUtils.WriteLine($"{escapeControlCodes}", escapeControlCodes ? BBCUtils.escapedCharacterColour : BBCUtils.highlightColour, outputFormat);

        Console.CancelKeyPress += BBCUtils.CtrlCHandler;

        // Set by the output name generation for each file and read after the read block and in
        // finally; it keeps its last value across iterations and stays false when no destination
        // was given.
        bool outputIsWildcard = false;

        foreach (string inputFilePathCandidate in inputFileList)
        {
            // Incremented before any skip, so ignored and excluded files also count as processed;
            // the count also drives the progress text and the trailing-newline test further down.
            inputFilesProcessed++;
            string inputInProgress = BBCUtils.SetInputFileInProgress(inputFilePathCandidate, filesFound, inputFilesProcessed);
            // check whether to skip this file
            string inputFileName = Path.GetFileName(inputFilePathCandidate);
            string inputFileExtension = Path.GetExtension(inputFilePathCandidate);
            // HTML inputs, judged through GetFileFormatFromExtension, and .txt inputs in any
            // letter case are skipped; these continues come before the try block, so the finally
            // that ends the body and restores stdout does not run for them.
            if (FileFormat.HTML == BBCUtils.GetFileFormatFromExtension(inputFilePathCandidate)
                || inputFileExtension.Equals(".txt", StringComparison.InvariantCultureIgnoreCase))
            {
                inputFilesIgnored++;
                BBCUtils.WriteLine("\nIgnoring input file " + inputFilePathCandidate, BBCUtils.exclusionDetailColour, outputFormat);
                continue;
            }

            // input file exclusion, filter out files whose name partially matches exclusion terms
            if (BBCUtils.StringMatchesOneInList(exclusionList, inputFileName, out string matchedExclusionListItem))
            {
                // Only the file name, not its folder, is tested against the exclusion terms.
                inputFilesExcluded++;
                BBCUtils.WriteLine($"\nExcluding {inputInProgress} due to --exclude list item \"{matchedExclusionListItem}\"", BBCUtils.exclusionDetailColour, outputFormat);
                continue;
            }

            string outputPathCandidate = "";
            // An empty destination leaves outputPathCandidate empty and output goes to the
            // console; a destination of the form *.ext is substituted per input, while a plain
            // destination name serves every input, the case the "appended to" label below covers.
            if (outputFilePath != null && outputFilePath != "") {
                // Use the output name with wildcard substitution.
                outputPathCandidate = BBCUtils.GenerateSafeOutputFileNameAndExtensionFromWildcard(outputFilePath, inputFileName, outputFormat, out _, out outputIsWildcard);
                string overwriteFilePromptMessage = $"Skipping {inputFileName} to avoid overwriting existing output file.";
                var createResult = BBCUtils.OpenOutputFileWithOverwriteChecking(promptBeforeOverwriting, outputPathCandidate, outputFormat, "Output file", overwriteFilePromptMessage);
                // Cancelling or declining counts the input as ignored and moves to the next file;
                // OverwriteAll turns prompting off for every remaining file, the same as --force;
                // any other result goes on to conversion.
                switch (createResult) {
                    case FileCreationResult.UserCancelled:
                    case FileCreationResult.DoNotOverwrite:
                        inputFilesIgnored++;
                        continue;
                    
                    case FileCreationResult.OverwriteAll:
                        promptBeforeOverwriting = false;
                        break;

                    default:
                        break;
                }
            }
            try
            {
                BBCUtils.WriteLine($"\nBBCBasicToText: processing {inputInProgress}", BBCUtils.informationalColour, outputFormat);

                // The file is opened read-only with read sharing, and the using block closes it
                // even when its body continues to the next file or throws.
                using (var br = new BinaryReader(File.Open(inputFilePathCandidate, FileMode.Open, FileAccess.Read, FileShare.Read), System.Text.Encoding.ASCII))
                {
                    if (br.BaseStream.Length == 0)
                    {
                        // zero length files break so ignore silently
                        inputFilesIgnored++;
                        BBCUtils.WriteLine($"BBCBasicToText: Zero length file ignored: {inputFilePathCandidate}", BBCUtils.exclusionDetailColour, outputFormat);
                        // The finally block below ends the HTML or BBCode body.
                        continue;
                    }

                    int fileLength = (int)br.BaseStream.Length;
                    // Passed by ref to ReadBasicFileAndWriteToOutput and afterwards read as the
                    // offset where the program ended, which the trailing-data check below depends
                    // on.
                    int nextInputPosition = 0;
                    BasicFileFormat detectedBasicDialect = BasicFileFormat.Invalid;
                    // Files of 3 bytes or fewer are not parsed. The dialect stays Invalid, so no
                    // success line is written, yet the file is still counted in
                    // outputFilesCreated.
                    if (fileLength > 3)
                    {
                        // Returns the detected dialect; Invalid skips both the trailing-data dump
                        // and the success line. The 32 is passed again to the byte dump below.
                        detectedBasicDialect = BBCUtils.ReadBasicFileAndWriteToOutput(
                            inputFilePathCandidate,
                            outputFormat,
                            suppressLineNumbers,
                            escapeControlCodes,
                            indentStyle,
                            32,
                            fileLength,
                            br,
                            ref nextInputPosition);
                    }

                    if (detectedBasicDialect != BasicFileFormat.Invalid)
                    {
                        // Support for float variables.
                        // Check if text exists past the end of the program as defined by the length in the file.
                        // This code is patterned after ReadBasicFileAndWriteToOutput.
                        try
                        {
                            // For example, a 1000-byte file whose program ends at offset 900
                            // leaves 100 bytes, read in one call and written as an escaped string;
                            // an EndOfStreamException only ends the dump and does not stop the
                            // success line.
                            int remainingDataLength = (int)(br.BaseStream.Length - nextInputPosition);
                            if (remainingDataLength > 0) {
                                byte[] floatingPointVariablesStorage = br.ReadBytes(remainingDataLength);
                                BBCUtils.WriteLine($"Found {floatingPointVariablesStorage.Length} bytes of data past end of BASIC program", BBCUtils.informationalColour, outputFormat, OutputFork.SingleOutput);
                                BBCUtils.WriteByteArrayInBasicProgramAstEscapedString(outputFormat, 32, ref floatingPointVariablesStorage);
                                BBCUtils.WriteLine("", BBCUtils.informationalColour, outputFormat, OutputFork.SingleOutput);
                            }
                        }
                        catch (EndOfStreamException)
                        {
                            // Ignore.
                        }

                        BBCUtils.WriteLine($"BBCBasicToText Success: {inputInProgress}, dialect {detectedBasicDialect}", BBCUtils.informationalColour, outputFormat);
                    }

                    // The label says "appended to" only when a single output gathers every input
                    // and an earlier file already produced output. The trailing newline separates
                    // files and is omitted after the last one.
                    BBCUtils.WriteLine($"Output{(outputIsWildcard || outputFilesCreated == 0 ? "" : " appended to")}: {(BBCUtils.OutputIsRedirectedToFile() ? outputPathCandidate : "<Console>")}{(inputFilesProcessed < filesFound ? "\n" : "")}", BBCUtils.informationalColour, outputFormat); // console blocking
                    // Only the first output, or each input's own output under a wildcard, is
                    // listed, so a file that receives appended output is not opened more than
                    // once.
                    if (outputIsWildcard || outputFilesCreated == 0)
                    {
                        if (BBCUtils.OutputIsRedirectedToFile())
                            listOfFilesToOpenInBrowser.Add(outputPathCandidate);
                    }

                    // Incremented after the browser-list check, so that check sees 0 only for the
                    // first file to get here.
                    outputFilesCreated++;
                }
            }
            catch (Exception e)
            {
                // A failure while opening or decoding is reported with the path and message and
                // the loop carries on; outputFilesCreated is not incremented for that file.
                BBCUtils.WriteLine($"BBCBasicToText Exception processing\n{inputFilePathCandidate}\nMessage:{e.Message}", BBCUtils.exceptionDetailColour, outputFormat);
            }
            finally
            {
                // close the BODY and TABLE and divert output back to the Console and Stdout
                if (outputIsWildcard && filesFound > 1)
                {
                    // Runs only when each input has its own wildcard output and more than one file
                    // was found; with a single file or one gathered output, this block is skipped
                    // and nothing is ended per file. Plain text needs no closing markup.
                    switch (outputFormat)
                    {
                        case FileFormat.HTML:
                            BBCUtils.WriteHtmlBodyEnd();
                            break;

                        case FileFormat.BBCode:
                            BBCUtils.WriteBBCodeBodyEnd();
                            break;

                        default:
                            break;
                    }

                    // switch output back to console requires both writer and textwriter switching
                    BBCUtils.SwitchConsoleOutputToStdout();
                }
            }
        }

        // Runs after the loop so every listed output is complete; the list holds only paths
        // recorded while output went to a file.
        if (openInBrowser)
        {
            BBCUtils.StartBrowserWithFileList(listOfFilesToOpenInBrowser);
        }

        // For example, 5 files found with 1 ignored and 1 excluded might report "produced results
        // for 3"; exit code 0 is passed even when a file raised an exception.
        BBCUtils.ExitAndRestoreEvironment($"\nBBCBasicToText found and processed {filesFound} file{((filesFound == 1) ? "" : "s")}"
                + $", ignored {inputFilesIgnored}, excluded {inputFilesExcluded}, produced results for {outputFilesCreated}\n", outputFormat, 0);
    } // Main

    /// <summary>
    /// ParseCommandLine: Process the command line arguments.
    /// </summary>
    /// <param name="args"></param>
    /// <param name="inputFilePath"></param>
    /// <param name="outputFilePath"></param>
    /// <param name="outputFormat"></param>
    /// <param name="suppressLineNumbers"></param>
    /// <param name="escapeControlCodes"></param>
    /// <param name="errorMessageDetail"></param>
    /// <returns></returns>
    static ArgumentValidity ParseCommandLine(string[] args, out string inputFilePath, out string outputFilePath, out FileFormat outputFormat,
                            out bool suppressLineNumbers, out bool escapeControlCodes, out IndentStyle indentStyle, out bool recurseSubdirectoriesForWildcards,
                            out bool promptBeforeOverwriting, out bool openOutputFilesInBrowser, out string[] exclusionSubstringList, out string errorMessageDetail)
    {
        // Stays Valid unless a later check sets Invalid, or becomes ValidWithWildcards when a
        // path contains a wildcard.
        ArgumentValidity argResult = ArgumentValidity.Valid;
        // Every out parameter gets its default here, before any parsing, because the loop below
        // can break at its first error and C# requires each out parameter to be assigned.
        inputFilePath = "";
        outputFilePath = "";
        suppressLineNumbers = false;
        indentStyle = IndentStyle.BBCForWindows;
        escapeControlCodes = true;
        recurseSubdirectoriesForWildcards = false;    // For wildcard input files, do not recurse into subfolders unless requested.
        openOutputFilesInBrowser = false;
        promptBeforeOverwriting = true;            // Default is to prompt before overwriting so use --force to disable.
        outputFormat = FileFormat.PlainText;
        exclusionSubstringList = Array.Empty<string>();
        errorMessageDetail = "";

        // With no arguments at all, only the error detail and Invalid change; every other default
        // is returned as set above.
        if (args.Length < 1)
        {
            errorMessageDetail = "Please specify the input file, which can use wildcards, to BBCBasicToText.";
            argResult = ArgumentValidity.Invalid;
        }
        else
        {
            foreach (string arg in args)
            {
                // Long options are tested first, so "--x" never reaches the single-letter branch.
                // Most match by prefix, so "--suppress-line-numbers", "--suppress" and
                // "--suppressanything" all match, while --recursive, --help and
                // --acorn-basic2-indent must match whole, in any letter case.
                if (arg.StartsWith("--"))
                {
                    if (arg.StartsWith("--suppress", StringComparison.InvariantCultureIgnoreCase))
                    {
                        suppressLineNumbers = true;
                        continue;
                    }
                    if (arg.StartsWith("--noescape", StringComparison.InvariantCultureIgnoreCase))
                    {
                        escapeControlCodes = false;
                        continue;
                    }
                    if (arg.StartsWith("--noindent", StringComparison.InvariantCultureIgnoreCase))
                    {
                        indentStyle = IndentStyle.None;
                        continue;
                    }
                    if (String.Compare(arg, "--recursive", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        recurseSubdirectoriesForWildcards = true;
                        continue;
                    }
                    if (arg.StartsWith("--exclude=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // "--exclude=" is 10 characters, so a bare "--exclude=" leaves the list
                        // empty, and "--exclude=.INF;.TXT" yields ".INF" and ".TXT"; a later
                        // --exclude= replaces the list rather than adding to it.
                        if (arg.Length > 10)
                        {
                            string exclusionArgument = arg[10..];     // substring after the = sign
                            char[] exclusionItemseparators = new char[] { ',', ';' };
                            exclusionSubstringList = exclusionArgument.Split(exclusionItemseparators);
                        }
                        continue;
                    }
                    if (arg.StartsWith("--force", StringComparison.InvariantCultureIgnoreCase))
                    {
                        promptBeforeOverwriting = false;
                        continue;
                    }
                    if (arg.StartsWith("--open", StringComparison.InvariantCultureIgnoreCase))
                    {
                        openOutputFilesInBrowser = true;
                        continue;
                    }
                    // --help and any unrecognized long option break out of the loop at once, so
                    // later arguments are not examined.
                    if (String.Compare(arg, "--help", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        errorMessageDetail = "Displaying help";
                        argResult = ArgumentValidity.Invalid;
                        break;
                    }
                    if (String.Compare(arg, "--acorn-basic2-indent", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // Options apply in order, so when both --noindent and
                        // --acorn-basic2-indent are given, the later one decides the indent style.
                        indentStyle = IndentStyle.BBCOriginal;
                        continue;
                    }
                    else
                    {
                        errorMessageDetail = "Unrecognized qualifier, " + arg;
                        argResult = ArgumentValidity.Invalid;
                        break;
                    }
                }
                else if ((arg.StartsWith('/') && arg.LastIndexOf('/') == 0) || (arg.StartsWith('-') && !arg.StartsWith("--")))
                {
                    // Single-letter options can be combined after one '/' or '-', for example
                    // "-sn"; a '/' with another '/' after it starts an absolute path. arg[1..]
                    // drops that leading character, so a lone "-" checks an empty string.
                    const string allowedLowercaseLetters = "abenors";
                    // The check covers the text after the leading '/' or '-'; when it fails and
                    // the argument holds an 'h' in either case, as in "-h", the detail asks for
                    // help instead of reporting an unrecognized qualifier.
                    if (!BBCUtils.OnlyContainsAllowedLetters(allowedLowercaseLetters, arg[1..]))
                    {
                        errorMessageDetail = $"Unrecognized qualifier in {arg}";
                        if (arg.Contains('h', StringComparison.InvariantCultureIgnoreCase))
                            errorMessageDetail = "Displaying help";
                        argResult = ArgumentValidity.Invalid;
                        break;
                    }
                    // Letters are found anywhere in the argument and in either case, so one
                    // argument such as "-bs" both keeps binary characters and suppresses line
                    // numbers.
                    if (arg.Contains('b', StringComparison.InvariantCultureIgnoreCase))
                    {
                        escapeControlCodes = false;
                    }
                    if (arg.Contains('n', StringComparison.InvariantCultureIgnoreCase) && arg.Contains('w', StringComparison.InvariantCultureIgnoreCase))
                    {
                        errorMessageDetail = $"Options '{arg}' contain both 'w' and 'n' for indentantion, which is contradictory";
                        argResult = ArgumentValidity.Invalid;
                        break;
                    }
                    // Inside one argument 'n' takes precedence over 'a', so "-an" gives no
                    // indentation; across separate arguments the later one wins.
                    if (arg.Contains('n', StringComparison.InvariantCultureIgnoreCase))
                    {
                        indentStyle = IndentStyle.None;
                    }
                    else if (arg.Contains('a', StringComparison.InvariantCultureIgnoreCase))
                    {
                        indentStyle = IndentStyle.BBCOriginal;
                    }
                    // These three flags are ORed, so once any argument, short or long, sets one it
                    // stays set.
                    openOutputFilesInBrowser = openOutputFilesInBrowser | arg.Contains('o', StringComparison.InvariantCultureIgnoreCase);
                    // For wildcard input files, optionally allow recursion into subfolders
                    recurseSubdirectoriesForWildcards = recurseSubdirectoriesForWildcards | arg.Contains('r', StringComparison.InvariantCultureIgnoreCase);
                    suppressLineNumbers = suppressLineNumbers | arg.Contains('s', StringComparison.InvariantCultureIgnoreCase);
                }
                else
                {
                    // Everything else is a file path.
                    string defaultFolder = Directory.GetCurrentDirectory();
                    // Relative paths are validated against the current directory.
                    FilePathValidity argFileValidity = BBCUtils.ValidateFile(arg ?? "", out string validatedFilePath, defaultFolder);
                    if (argFileValidity == FilePathValidity.Exists || argFileValidity == FilePathValidity.Wildcard)
                    {
                        // We have valid syntax, now check overwriting for wildcards...
                        if (inputFilePath == "")
                        {
                            // The first existing or wildcard path becomes the input, the second
                            // the output, and a third is rejected as too many arguments.
                            inputFilePath = validatedFilePath;
                        }
                        else if (outputFilePath == "")
                        {
                            outputFilePath = validatedFilePath;
                        }
                        else
                        {
                            errorMessageDetail = "Too many arguments: " + arg;
                            argResult = ArgumentValidity.Invalid;
                            break;
                        }
                        // Once a wildcard path is seen, the result stays ValidWithWildcards unless
                        // a later check sets Invalid; a later plain path does not reset it to
                        // Valid.
                        if (argFileValidity == FilePathValidity.Wildcard)
                            argResult = ArgumentValidity.ValidWithWildcards;
                    }
                    else
                    {
                        // Argument syntax is invalid and should have been a file path.
                        if (inputFilePath == "")
                        {
                            // An input that neither exists nor is a wildcard stops parsing; once
                            // the input is set, a path reported as DoesNotExist is taken as a new
                            // output file.
                            errorMessageDetail = "Input file path " + arg + " does not exist or is inaccesible";
                            argResult = ArgumentValidity.Invalid;
                            break;
                        }
                        else
                        {
                            // Although an input file must exist, a new output file may not exist.
                            // Any detail problems are likely to fail elsewhere.
                            if (outputFilePath == "")
                            {
                                if (argFileValidity != FilePathValidity.DoesNotExist)
                                {
                                    errorMessageDetail = "File path " + arg + " has valid syntax but may be nonexistent or inaccesible";
                                }
                                else
                                    outputFilePath = validatedFilePath;
                            }
                        }
                    }

                    // Runs after every path argument, including the input when no output is set
                    // yet; outputFormat is recomputed from the current output path each time, and
                    // an empty path gives an empty name and extension, which pass both checks
                    // below.
                    outputFormat = BBCUtils.GetFileFormatFromExtension(outputFilePath);
                    string outputFileName = Path.GetFileNameWithoutExtension(outputFilePath);
                    string outputFileExtension = Path.GetExtension(outputFilePath);
                    // Check for wildcard abuse in the output file specification.

                    if (outputFileExtension.EndsWith("sd", StringComparison.InvariantCultureIgnoreCase)
                        || outputFileExtension.Contains('*') || outputFileExtension.Contains('?'))
                    {
                            // An extension ending in "sd" in any case, or holding '*' or '?', such
                            // as "*.h*", is refused.
                            errorMessageDetail = "The output file extension cannot contain wildcards to avoid the posibility of overwriting the input files.\n" +
                                                 "The output file name part can be a wildcard, e.g. *.html would append .html to the input file name for the output.";
                            argResult = ArgumentValidity.Invalid;
                            break;
                    }

                    if ((outputFileName.Contains('*') && outputFileName.Length > 1) || outputFileName.Contains('?'))
                    {
                            // The name part may be exactly "*" and nothing more: "*.html" passes,
                            // while "out*.html" or "a?.txt" are refused.
                            errorMessageDetail = "Wildcard output must be of the form *.<extension> where <extension> contains no wildcards, for example *.html";
                            argResult = ArgumentValidity.Invalid;
                            break;
                    }
                }
            }
        }

        // Always escape non-printable characters when writing to the console.
        if (outputFilePath == "")
        {
            // Runs even when parsing broke early, and overrides --noescape or -b whenever no
            // destination was given.
            escapeControlCodes = true;
        }

        return argResult;
    } // ParseCommandLine

    // ShowHelp: Let the user know the command options.
    static void ShowHelp()
    {
        // Not called here: Main hands this method to CheckArgParseResultsAndSaveEnvironment.
        // Inside the verbatim string each doubled quote mark prints as one quote mark, so the
        // escape example shows as " 7F".
        BBCUtils.DisplayHelpMessage(@"
BBCBasicToText [options] source [destination]

Description:
  The BBC BASIC to Text tool converts tokenized BBC BASIC files to plain text, BBCode, or HTML.

  source       Specify the input file to be converted. Wildcards can be used. Input .txt or .html files are ignored.

  destination  Optionally specify the output file, or console if omitted. A .html or .htm destination file produces HMTL output,
               .bbcode produces BBCode, else it is plain text. All but plain text highlight different entities in color.

  --acorn-basic2-indent            Use BBC BASIC 1 and 2 style indentation for FOR, REPEAT, WHILE, and CASE.
   /a or -a                        Default is BBC BASIC for Windows style where the loop end is still indented.

  --noescape                       Do not escape non-printable characters, keep as binary unless output is console. Escaped
   /b or -b                        characters are displayed as "" xx"" where xx are the two hexadecimal digits, e.g. "" 7F"" .

  --exclude=substr1[,substr2...]   For wildcard input source files, exclude matches with specified substring(s).
                                   Use commas to separate substrings, e.g. --exclude=.INF,.TXT

  --force                          Force overwriting of existing output files WITHOUT PROMPTING. Use with care!
                                   Default prompt-before-overwrite lets you specify the first letter of Yes/No/All.

  --noindent                       No auto-indentation for FOR, REPEAT, WHILE, CASE. Default is a two character indent per level.
   /n or -n

  --open-in-browser                Open all the output files in a browser window.
   /o or -o

  --recursive                      For wildcard input source file specifications, recurse into subfolders.
   /r or -r

  --suppress-line-numbers          Suppress the line numbers at the start of each line.
   /s or -s

  --help                           Display this help.");
    }
} // Program
