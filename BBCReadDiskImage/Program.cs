/*
 * Reads BBC Micro DFS disk images (.ssd single-sided, .dsd double-sided) named on the command
 * line. For each image it prints every chosen side's catalog in *CAT style, and can add
 * *INFO-style details, hex dumps, file exports with .INF companion files, and name searches. Main
 * parses the arguments through ParseCommandLine and expands the input path into a file list. For
 * each image it opens the output file, reads each side's catalog through BBCUtils.ReadDFSCatalog,
 * and hands the entry array to the display, export and search helpers. Export and search results
 * build up across all images and print once at the end. The prompt-before-overwrite flag is shared
 * by output-file and export checks, so an OverwriteAll decision at either point stops prompting
 * for the rest of the run.
 */
using System.Text;
using BBCMicroLibrary;

/// <summary>
/// Holds the program entry point and its helpers. All state passes through parameters and locals
/// rather than fields.
/// </summary>
internal class Program
{

	 // /d for dump with --catalog, /f for fpos, /i for --info, /r for recurse - on command line as strings for chars are inconvenient
	private static void Main(string[] args)
	{
		// These locals are all filled by ParseCommandLine's out parameters. side is -1 for both
		// sides, or else 0 or 1.
		string inputFilePath, outputFilePath, errorMessageDetail;
		FileFormat outputFormat;
		string[] exportFileList;
		string[] directoryList;
		string[] searchSubstringList;
		string[] exclusionSubstringList;
		bool recurseSubdirectoriesForWildcards;
		bool dumpCatalogSectors, diskDump, showFpos, promptBeforeOverwriting, openOutputFilesInBrowser, showInfo;
		int side;

		ArgumentValidity argumentValidity = ParseCommandLine(args, out inputFilePath, out outputFilePath, out outputFormat, out exportFileList, out recurseSubdirectoriesForWildcards,
																out exclusionSubstringList, out searchSubstringList, out directoryList, out side, out dumpCatalogSectors, out diskDump, out showFpos, out promptBeforeOverwriting,
																out openOutputFilesInBrowser, out showInfo, out errorMessageDetail);
		// The parse result, its message detail and ShowHelp are handed over here before any input
		// file is touched.
		BBCUtils.CheckArgParseResultsAndSaveEnvironment(argumentValidity, errorMessageDetail, ShowHelp, false);
		string multiFileName;
		// Expands the input path, which may hold wildcards, into concrete files. With recursion it
		// also searches subfolders. multiFileName is the text shown after "matching" below.
		string[] inputFileArray = BBCUtils.GetInputFileList(inputFilePath, FileFormat.PlainText, recurseSubdirectoriesForWildcards, out _, out multiFileName, out _);
	
		int numFilesProcessed = 0, numFilesIgnored = 0, numFilesExcluded = 0, numImagesRead = 0;
		int numFilesFound = inputFileArray.Length;

		// Collects the output files to open at the end. Only the first image of a shared output
		// file, or each per-input wildcard output, is added, so no path is listed twice.
		List<string> outputFilesForBrowser = new();

		BBCUtils.WriteString($"\nBBCReadDiskImage found {numFilesFound} file{(numFilesFound == 1 ? "" : "s")} matching ", BBCUtils.informationalColour, outputFormat);
		BBCUtils.WriteLine(multiFileName ?? "", BBCUtils.highlightColour, outputFormat);
		BBCUtils.DisplayInputExclusionInformation(outputFormat, exclusionSubstringList);
		BBCUtils.DisplayExportSelectionInformation(outputFormat, exportFileList);
		BBCUtils.DisplayDirectoryFilteringInformation(outputFormat, directoryList);
		BBCUtils.DisplaySearchFilteringInformation(outputFormat, searchSubstringList);

		// The Ctrl+C handler is registered only after argument checking and the summary lines are
		// done.
		Console.CancelKeyPress += BBCUtils.CtrlCHandler;
		
		int numFilesExported = 0;

		List<string> exportedFiles = new();

		int numFilesMatchingSearch = 0;
		List<string> searchMatches = new();

		// Set by GenerateSafeOutputFileNameAndExtensionFromWildcard for each input. It is read in
		// the finally block to decide whether this input's own output file must be closed off.
		bool outputIsWildcard = false;

		foreach (string currentInputFile in inputFileArray)
		{
			numFilesProcessed++;
			string inputInProgress = BBCUtils.SetInputFileInProgress(currentInputFile, numFilesFound, numFilesProcessed);
			string filenameWithExtension = Path.GetFileName(currentInputFile);
			string extensionIncludingDot = Path.GetExtension(currentInputFile);
			
			// The extension test is case-insensitive, so .SSD and .Dsd pass too. Anything else is
			// counted as ignored, not excluded.
			if (!extensionIncludingDot.Equals(".ssd", StringComparison.InvariantCultureIgnoreCase) && !extensionIncludingDot.Equals(".dsd", StringComparison.InvariantCultureIgnoreCase))
			{
				numFilesIgnored++;
				BBCUtils.WriteLine("\nIgnoring input file " + inputInProgress + " - only.ssd and .dsd files are valid", BBCUtils.exclusionDetailColour, outputFormat);
			}
			else
			{
				// The exclusion list is matched against the full input path, not just the file
				// name. The first matching item is reported.
				if (BBCUtils.StringMatchesOneInList(exclusionSubstringList, currentInputFile, out string? matchedExclusionListItem))
				{
					numFilesExcluded++;
					BBCUtils.WriteLine($"Excluding {inputInProgress} due to --exclude list item \"{matchedExclusionListItem}\"", BBCUtils.exclusionDetailColour, outputFormat);
				}
				else
				{
					string outputFileNameForThisInputFile = "";
					string outputFileFolder = "";
					// An empty output path means console output, so no output file is opened and
					// outputFileFolder stays "". Exports then go to a folder-less path.
					if (outputFilePath != null && outputFilePath != "")
					{
						outputFileNameForThisInputFile = BBCUtils.GenerateSafeOutputFileNameAndExtensionFromWildcard(outputFilePath, filenameWithExtension, outputFormat, out outputFileFolder, out outputIsWildcard);
						string filenameForMessageIfSkipping = "Skipping " + filenameWithExtension + " to avoid overwriting existing output file.";

						FileCreationResult checkOutputResult = BBCUtils.OpenOutputFileWithOverwriteChecking(promptBeforeOverwriting, outputFileNameForThisInputFile, outputFormat,
																											"Output file", filenameForMessageIfSkipping, FailureAction.Continue);
						// A failure or a declined overwrite skips the image and counts it as
						// ignored. The continue comes before the try, so the finally block's
						// output switch-back does not run for skipped images.
						if (checkOutputResult == FileCreationResult.Failure || checkOutputResult == FileCreationResult.DoNotOverwrite)
						{
							numFilesIgnored++;
							continue;
						}
						// An OverwriteAll answer clears the shared flag. Later output files and
						// export files are then overwritten without asking.
						if (checkOutputResult == FileCreationResult.OverwriteAll)
						{
							promptBeforeOverwriting = false;
						}
					}
					try
					{
						BBCUtils.WriteLine("BBCReadDiskImage processing " + inputInProgress, BBCUtils.informationalColour, outputFormat);
						DiskType diskType = DiskType.DSD;
						// The extension has already been checked as .ssd or .dsd, so characters 1
						// to 3 are the three letters. Anything other than SSD leaves the DSD
						// default.
						if (extensionIncludingDot.Length > 3 && extensionIncludingDot.Substring(1,3).Contains("SSD", StringComparison.InvariantCultureIgnoreCase))
						{
							diskType = DiskType.SSD;
						}
						int numSidesOnDisk = diskType == DiskType.SSD ? 1 : 2;
						BBCFileInfo[] fileInfoList = Array.Empty<BBCFileInfo>();
						// Turns the --side value into an inclusive range. -1 (both) gives 0 to
						// numSidesOnDisk-1, so 0..0 for .ssd and 0..1 for .dsd. 0 gives 0..0, and
						// 1 gives 1..1.
						int startingSide = side <= 0 ? 0 : 1;
						int finalSide = side >= 0 ? side : numSidesOnDisk - 1;
						// We need the disk title in the first 12 bytes of sector 0 and sector 1 in order to display the 'U'ppy adjusted titles but
						// can't have an internal variable length list and a byte array in the same local method, so there's this separate array.
						string[] diskTitles = new string[2];
						// One reader is shared by every side's catalog read and by the optional
						// full dump, so the image is opened once per input.
						using (BinaryReader reader = new BinaryReader(File.Open(currentInputFile, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.ASCII))
						{
							for (int currentSide = startingSide; currentSide <= finalSide; currentSide++)
							{
								// Separates the output of the second side from the first with a
								// blank line.
								if (currentSide > startingSide)
								{
									BBCUtils.WriteLine("", BBCUtils.highlightColour, outputFormat);
								}
								// Side 1 is shown as drive 2, matching the "disk 0 or disk 2"
								// wording in the help text. This string prefixes export names and
								// search messages, e.g. ":2.$.GAME".
								string sideForDisplay = currentSide == 0 ? "0" : "2";
								fileInfoList = BBCUtils.ReadDFSCatalog(reader, filenameWithExtension, directoryList, numSidesOnDisk, currentSide, dumpCatalogSectors, outputFormat, out string diskTitleForThisSide,out List<string> allFilenamesForAlphabetizing);
								// An empty entry array is how ReadDFSCatalog signals that the
								// catalog could not be read as DFS. Titles, listing, exports and
								// searches are then skipped for that side.
								if (fileInfoList.Length == 0)
								{
									BBCUtils.WriteLine($"{filenameWithExtension,-11}: does not look like a valid .ssd or .dsd file", BBCUtils.highlightColour, outputFormat);
								}
								else
								{
									diskTitles[currentSide] = diskTitleForThisSide;
									WriteOutFilenamesLikeBBCStarCat(allFilenamesForAlphabetizing, outputFormat);
									if (showInfo)
									{
										WriteOutFilenamesLikeStarInfo(fileInfoList, showFpos, outputFormat);
									}
									// promptBeforeOverwriting is passed by ref so an OverwriteAll
									// given during export carries on to later sides and images.
									numFilesExported += PerformExportsAndWriteResults(exportFileList, directoryList, ref promptBeforeOverwriting, exportedFiles, currentInputFile,
																							  outputFileFolder, numSidesOnDisk, fileInfoList, sideForDisplay);
									
									numFilesMatchingSearch += PerformSearchesAndWriteResults(searchSubstringList, directoryList, searchMatches,
																							currentInputFile, fileInfoList, sideForDisplay);
								}
							}
							// The full dump runs after all chosen sides are listed. Titles for
							// sides that were not read stay null in diskTitles.
							if (diskDump)
							{
								BBCUtils.WriteLine("Loading Disk Image " + filenameWithExtension, BBCUtils.informationalColour, outputFormat, OutputFork.SingleOutput);
								BBCUtils.DumpDiskImage(reader, currentInputFile ?? "", diskType, 80, diskTitles, outputFormat);
							}
							BBCUtils.WriteLine("BBCReadDiskImage Success: " + inputInProgress, BBCUtils.informationalColour, outputFormat);
							// With one shared output file, the second and later images report
							// "appended to". With per-input wildcard output, or for the first
							// image, it reads plain "Output". A newline is added between images,
							// but not after the last.
							BBCUtils.WriteLine($"Output{ (outputIsWildcard || numImagesRead == 0 ? "" : " appended to")}: {(BBCUtils.OutputIsRedirectedToFile() ? outputFileNameForThisInputFile : "<Console>")}{(numFilesProcessed < numFilesFound ? "\n" : "")}", BBCUtils.informationalColour, outputFormat);
							if (outputIsWildcard || numImagesRead == 0)
							{
								if (BBCUtils.OutputIsRedirectedToFile())
								{
									outputFilesForBrowser.Add(outputFileNameForThisInputFile);
								}
							}
							// Counts only images that reached this point without an exception. It
							// drives the "appended to" wording and the browser list above.
							numImagesRead++;
						}
					}
					catch (Exception ex)
					{
						// Any exception while reading the image or exporting is reported here, and
						// the loop goes on with the next input file.
						BBCUtils.WriteLine("BBCReadDiskImage Exception processing\n" + currentInputFile + "\nMessage:" + ex.Message, BBCUtils.exceptionDetailColour, outputFormat);
					}
					finally
					{
						// With wildcard output and several inputs, each input writes its own file.
						// Its HTML or BBCode body is closed, and console output is pointed back at
						// stdout before the next input opens its file. Plain text needs no
						// closing.
						if (outputIsWildcard && numFilesFound > 1)
						{
							switch (outputFormat)
							{
								case FileFormat.HTML:
									BBCUtils.WriteHtmlBodyEnd();
									break;

								case FileFormat.BBCode:
									BBCUtils.WriteBBCodeBodyEnd();
									break;
							}
							BBCUtils.SwitchConsoleOutputToStdout();
						}
					}
				}
			}
		}
		// Both lists cover every image and side processed. WriteOutFileList prints nothing for an
		// empty list.
		WriteOutFileList("Search terms matched", searchMatches, BBCUtils.searchDetailColour, outputFormat);
		WriteOutFileList("Exported"            , exportedFiles, BBCUtils.exportDetailColour, outputFormat);

		if (openOutputFilesInBrowser)
		{
			BBCUtils.StartBrowserWithFileList(outputFilesForBrowser);
		}
		// The ignored count includes non-image extensions, failed output opens and declined
		// overwrites of the output file.
		BBCUtils.ExitAndRestoreEvironment($"\nBBCReadDiskImage processed {numFilesFound} disk image file{(numFilesFound == 1 ? "" : "s")}, ignored {numFilesIgnored}, excluded {numFilesExcluded}, and exported {numFilesExported} file{(numFilesExported == 1 ? "" : "s")} from the images\n", outputFormat);
	}

	/// <summary>
	/// Returns how many catalog entries on this side match the search list, after the directory
	/// filter. It appends one message per match to searchMatches. With no search terms it returns 0
	/// without checking entries.
	/// </summary>
	private static int PerformSearchesAndWriteResults(string[] searchSubstringList, string[] directoryList, List<string> searchMatches, string nextInputDiskImageFilePath, BBCFileInfo[] fileInfoList, string drive)
	{
		int numFilesMatchingSearch = 0;
		// FileInfoMatchesLists fills this by ref with the search term that matched, so the message
		// can quote it.
		string? thisSearchTerm = default;
		if (searchSubstringList.Length > 0)
		{
			foreach (var fileInfo in fileInfoList)
			{
				if (BBCUtils.FileInfoMatchesLists(directoryList, searchSubstringList, fileInfo, ref thisSearchTerm))
				{
					numFilesMatchingSearch++;
					searchMatches.Add($"Search term \"{thisSearchTerm}\" matched file :{drive}.{fileInfo.directory}.{fileInfo.fileName,7} in {nextInputDiskImageFilePath}");
				}
			}
		}

		return numFilesMatchingSearch;
	}

	/// <summary>
	/// Exports each catalog entry that passes the directory filter and matches the export list,
	/// writing a data file and a .INF file for each. It returns the number actually written.
	/// Declined overwrites still add a "Skipped exporting" line to exportedFiles.
	/// </summary>
	private static int PerformExportsAndWriteResults(string[] exportFileList, string[] directoryList, ref bool promptBeforeOverwriting, List<string> exportedFiles,
													 string nextInputDiskImageFilePath, string outputFileFolder, int numSides, BBCFileInfo[] fileInfoList, string drive)
	{
		int numFilesExported = 0;
		string? thisExportRequest = default;
		if (exportFileList.Length > 0)
		{
			foreach (var fileInfo in fileInfoList)
			{
				if (BBCUtils.FileInfoMatchesLists(directoryList, exportFileList, fileInfo, ref thisExportRequest))
				{
					// Example: drive "2", directory '$' and name "GAME   " give "2_$.GAME" after
					// trimming. Invalid file-name characters then become '_'.
					string prefix = $"{drive}_{fileInfo.directory}.";

					string exportedFileNameAndPath = Path.Join(outputFileFolder, ToExportFileName(prefix + fileInfo.fileName.Trim()));
					// Each export opens the image again by path rather than using Main's reader.
					// fileInfo.side, not the loop's side, picks the side to read from.
					int exportedLength = ExportFile(nextInputDiskImageFilePath ?? "", exportedFileNameAndPath, numSides, fileInfo.side, fileInfo.fileStartSector, fileInfo.fileLength,
															  ref promptBeforeOverwriting);
					// The .INF file is written only with its data file, so a declined overwrite
					// keeps both as they were.
					if (exportedLength >= 0)
					{
						CreateMatchingInfoFile(exportedFileNameAndPath, fileInfo);
						numFilesExported++;
					}
					exportedFiles.Add($"{(exportedLength >= 0 ? "Exported" : "Skipped exporting")} :{drive}.{fileInfo.directory}.{fileInfo.fileName} to {exportedFileNameAndPath}");
				}
			}
		}
		return numFilesExported;
	}

	/// <summary>
	/// Replaces every character that the platform forbids in file names with '_', one for one, so
	/// the length is unchanged. Path separators are among those characters, so the result cannot
	/// name a subfolder.
	/// </summary>
	private static string ToExportFileName(string name)
	{
		char[] invalidChars = Path.GetInvalidFileNameChars();
		StringBuilder builder = new StringBuilder(name.Length);
		foreach (char c in name)
		{
			builder.Append(Array.IndexOf(invalidChars, c) >= 0 ? '_' : c);
		}
		return builder.ToString();
	}

	/// <summary>
	/// Prints one *INFO-style line per entry: directory.name padded to 11, lock status, then load,
	/// execution and length as 6-digit hex and start sector as 3-digit hex. With showFpos, the
	/// entry's byte offset in the image is added in lower-case hex.
	/// </summary>
	private static void WriteOutFilenamesLikeStarInfo(BBCFileInfo[] fileInfoList, bool showFpos, FileFormat outputFormat)
	{
		foreach (BBCFileInfo fileInfo in fileInfoList)
		{
			BBCUtils.WriteString($"{fileInfo.directory}.{fileInfo.fileName,-11}{fileInfo.lockStatus}  {fileInfo.loadAddress:X6} {fileInfo.executionAddress:X6} {fileInfo.fileLength:X6} {fileInfo.fileStartSector:X3}", BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
			if (showFpos)
			{
				BBCUtils.WriteLine($" (fpos: {fileInfo.offsetInDiskImage:x6})", BBCUtils.informationalColour, outputFormat, OutputFork.SingleOutput);
			}
			else
			{
				BBCUtils.WriteLine("", BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
			}
		}
	}

	/// <summary>
	/// Prints a header with the item count and correct plural, then each item in the given colour.
	/// An empty list prints nothing at all, not even the header.
	/// </summary>
	private static void WriteOutFileList(string typeOfList, List<string> fileList, ConsoleColor consoleColor, FileFormat outputFormat)
	{
		int numItems = fileList.Count;
		if (numItems > 0)
		{
			BBCUtils.WriteLine($"\n{typeOfList} {numItems} file{(numItems == 1 ? "" : "s")}", consoleColor, outputFormat);
			foreach (var item in fileList)
			{
				BBCUtils.WriteLine(item, consoleColor, outputFormat);
			}
		}
	}

	/// <summary>
	/// Lays out catalog names two per line like *CAT. Entries starting with '$' come first and are
	/// shown without the "$." prefix. The first entry in any other directory ends that pass, and
	/// the rest print with their directory. The list is assumed to be in that order, with every
	/// entry at least 11 characters long.
	/// </summary>
	private static void WriteOutFilenamesLikeBBCStarCat(List<string> ListByDirectoryForAlphabetizing, FileFormat outputFormat)
	{
		//$.A                       $.BARRICAD                $.BEATER                  $.BOMBER
		//$.BULLS                   $.C      P $.CHASE    L    $.COIN                    $.COINA                   
		//$.COLLECT                 $.COMB                    $.CORNER                  $.CORNUP                  
		//$.CRUNCH                  $.CYCLE                   $.D      F $.D1       A    $.D2                      
		//$.D3         A L 

		int numEntries = ListByDirectoryForAlphabetizing.Count;
		string line = "";
		int indexHigest = 0;
		for (int i = 0; i < numEntries; i++)
		{
			string itemToDisplay = ListByDirectoryForAlphabetizing[i];
			// The first entry of a pair gets 2 spaces and the second gets 8, giving the column
			// gap. '$' entries get 2 more to make up for the dropped "$.".
			string padding = ((i + 1) % 2) == 1 ? "  " : "        ";
			if (itemToDisplay.Substring(0, 1) == "$")
			{
				padding += "  ";
				// Characters 2 to 8 are the name after "$.", and character 10 is the one-letter
				// flag column printed after it.
				line += padding + $"{itemToDisplay.Substring(2, 7),-7}  {itemToDisplay.Substring(10, 1)}";
				// A line is flushed after every second entry or at the last entry, so an odd count
				// ends with a half line.
				if (i == numEntries - 1 || ((i + 1) % 2) == 0)
				{
					BBCUtils.WriteLine(line, BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
					line = "";
					if (i == numEntries - 1)
					{
						// If every entry is in '$', this makes the second loop start past the end,
						// so it prints nothing.
						indexHigest = numEntries;
					}
				}
			}
			else
			{
				if (line != "")
				{
					BBCUtils.WriteLine(line, BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
					line = "";
				}
				// A blank line separates the '$' block from the other directories. indexHigest
				// keeps the first non-'$' index for the second loop.
				BBCUtils.WriteLine("", BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
				indexHigest = i;
				break;
			}
		}

		// k restarts the pairing at zero, so the first non-'$' entry always begins a fresh line
		// whatever the count of '$' entries.
		int k = 0;
		for (int i = indexHigest; i < numEntries; i++)
		{
			string itemToDisplay = ListByDirectoryForAlphabetizing[i];
			string padding = ((k + 1) % 2) == 1 ? "  " : "        ";
			// Here the first 9 characters, directory, dot and name, are printed, followed by
			// character 10 as the flag column.
			line += padding + $"{itemToDisplay.Substring(0, 9),-9}  {itemToDisplay.Substring(10, 1)}";
			if (i == numEntries - 1 || ((k + 1) % 2) == 0)
			{
				BBCUtils.WriteLine(line, BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
				line = "";
			}
			k++;
		}
		BBCUtils.WriteLine("", BBCUtils.highlightColour, outputFormat, OutputFork.SingleOutput);
	}

	/// <summary>
	/// Copies length bytes starting at logical sector startSector of the given side into
	/// exportFilePath. It returns the bytes written, or -1 if the user declines to overwrite an
	/// existing file. A zero length creates an empty file and returns 0.
	/// </summary>
	public static int ExportFile(string inputDiskFile, string exportFilePath, int numSides, int side, int startSector, int length, ref bool promptBeforeOverwrite)
	{
		char thisResponse = '\0';
		// thisResponse is only a holder for the user's answer. The decision is read from the
		// returned result.
		FileCreationResult checkOutputResult = BBCUtils.CheckForOvewriteAndReturnDecision(exportFilePath, "Export file", promptBeforeOverwrite, ref thisResponse);
		if (checkOutputResult == FileCreationResult.DoNotOverwrite)
		{
			BBCUtils.WriteErrorLine("You have chosen NOT to overwrite the existing file " + exportFilePath, ConsoleColor.White);
			return -1;
		}
		if (checkOutputResult == FileCreationResult.OverwriteAll)
		{
			promptBeforeOverwrite = false;
		}

		int lengthExported = 0;

		// FileMode.Create truncates any existing export file, which is only reached once
		// overwriting has been allowed above.
		using (BinaryReader reader = new BinaryReader(File.Open(inputDiskFile, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.ASCII))
		using (BinaryWriter writer = new BinaryWriter(File.Open(exportFilePath, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.ASCII))
		{
			int byteOffsetInAllSectors = 0;
			int trackNumber = 0;
			int sectorWithinTrack = 0;
			int remainingBytesInFile = length;
			int sectorBeingReadFromDisk = startSector;
			while (remainingBytesInFile > 0)
			{
				// Each logical sector is mapped to its own byte offset for this side and side
				// count, so the file is copied one sector at a time rather than as one block.
				byteOffsetInAllSectors = BBCUtils.CalculateOffsetInDiskImage(numSides, side, sectorBeingReadFromDisk, out trackNumber, out sectorWithinTrack);
				reader.BaseStream.Position = byteOffsetInAllSectors;
				// Reads whole sectors until the last, which is cut to the bytes left. If
				// BytesPerSector were 256, a 600-byte file would read 256, 256 and then 88.
				int numBytesToRead = remainingBytesInFile < BBCUtils.BytesPerSector ? remainingBytesInFile : BBCUtils.BytesPerSector;
				byte[] byteRead = reader.ReadBytes(numBytesToRead);
				writer.Write(byteRead);
				sectorBeingReadFromDisk++;
				remainingBytesInFile -= numBytesToRead;
				lengthExported += numBytesToRead;
			}
		}
		return lengthExported;
	}

	/// <summary>
	/// Writes exportPath + ".INF" as one ASCII line ending in '\n'. The line holds directory.name,
	/// then load address, execution address and length as 6-digit hex. An existing .INF is replaced
	/// without prompting, because it is only called after its data file was written.
	/// </summary>
	public static void CreateMatchingInfoFile(string correspondingExportFilePath, in BBCFileInfo fileInfo)
	{
		using (BinaryWriter writer = new BinaryWriter(File.Open(correspondingExportFilePath + ".INF", FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.ASCII))
		{
			string infoLine = $"{fileInfo.directory,1}.{fileInfo.fileName:-9} {fileInfo.loadAddress:X6} {fileInfo.executionAddress:X6} {fileInfo.fileLength:X6}\n";
			byte[] infoFile = Encoding.ASCII.GetBytes(infoLine);
			writer.Write(infoFile);
		}
	}

	/// <summary>
	/// Fills every out value with its default first, then reads arguments left to right. The first
	/// bad argument sets Invalid with a message and stops the loop, so later arguments are never
	/// read. Positional arguments are the input first and the output second.
	/// </summary>
	private static ArgumentValidity ParseCommandLine(string[] args, out string inputFilePath, out string outputFilePath, out FileFormat outputFormat, out string[] exportFileList, out bool recurseSubdirectoriesForWildcards,
													 out string[] exclusionSubstringList, out string[] searchSubstringList, out string[] directoryList, out int side, out bool dumpCatalogSectors, out bool diskDump,
													 out bool showFpos, out bool promptBeforeOverwriting, out bool openOutputFilesInBrowser, out bool showInfo, out string errorMessageDetail)
	{
		ArgumentValidity argumentValidity = ArgumentValidity.Valid;
		inputFilePath = "";
		outputFilePath = "";
		outputFormat = FileFormat.PlainText;
		exportFileList = Array.Empty<string>();
		recurseSubdirectoriesForWildcards = false;
		side = -1;
		dumpCatalogSectors = false;
		diskDump = false;
		showFpos = false;
		openOutputFilesInBrowser = false;
		promptBeforeOverwriting = true;
		showInfo = false;
		exclusionSubstringList = Array.Empty<string>();
		directoryList = Array.Empty<string>();
		searchSubstringList = Array.Empty<string>();
		errorMessageDetail = "";

		// With no arguments at all, only this message is returned. All outputs keep the defaults
		// set above.
		if (args.Length < 1)
		{
			errorMessageDetail = "Please specify the input file, which can use wildcards, to BBCReadDiskImage.";
			argumentValidity = ArgumentValidity.Invalid;
			return argumentValidity;
		}
		foreach (string arg in args)
		{
			// Double-hyphen began as the indicator of all command line switches
			if (arg.StartsWith("--"))
			{
				// --recursive and --help must match exactly. The other long switches are prefix
				// matches, so "--open-in-browser" from the help text is taken as --open, and
				// "--information" as --info.
				if (String.Compare(arg,"--recursive", StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					recurseSubdirectoriesForWildcards = true;
				}
				else if (arg.StartsWith("--catalog", StringComparison.InvariantCultureIgnoreCase))
				{
					dumpCatalogSectors = true;
				}
				else if (arg.StartsWith("--dump", StringComparison.InvariantCultureIgnoreCase))
				{
					diskDump = true;
				}
				else if (arg.StartsWith("--directory=", StringComparison.InvariantCultureIgnoreCase))
				{
					// 12 is the length of "--directory=", so a bare "--directory=" with nothing
					// after it is an error.
					if (arg.Length > 12)
					{
						string remainderOfString = arg[12..(arg.Length)];
						char[] delimiters = new[] { ',', ';' };
						// Split keeps empty pieces, so "--directory=$,,R" gives three items, the
						// middle one empty.
						directoryList = remainderOfString.Split(delimiters);
					}
					else
					{
						errorMessageDetail = "Please provide required directory letters, e.g. --directory=$,R . The default is all directories.";
						argumentValidity = ArgumentValidity.Invalid;
						break;
					}
				}
				else if (arg.StartsWith("--exclude=", StringComparison.InvariantCultureIgnoreCase))
				{
					if (arg.Length > 10)
					{
						string remainderOfString = arg[10..(arg.Length)];
						char[] delimiters = new[] { ',', ';' };
						exclusionSubstringList = remainderOfString.Split(delimiters);
					}
					else
					{
						errorMessageDetail = "Please provide source exclusion strings, e.g. --exclude=.INF,.TXT,.RTF,.DOC*";
						argumentValidity = ArgumentValidity.Invalid;
						break;
					}
				}
				else if (arg.StartsWith("--export=", StringComparison.InvariantCultureIgnoreCase))
				{
					if (arg.Length > 9)
					{
						char[] delimiters = new[] { ',', ';' };
						string remainderOfString = arg[9..(arg.Length)];
						exportFileList = remainderOfString.Split(delimiters);
					}
					else
					{
						errorMessageDetail = "Please provide one or more items for export, e.g. --export=*GAME1*,GUDGAME";
						argumentValidity = ArgumentValidity.Invalid;
						break;
					}
				}
				else if (arg.StartsWith("--force", StringComparison.InvariantCultureIgnoreCase))
				{
					promptBeforeOverwriting = false;
				}
				else if (arg.StartsWith("--fpos", StringComparison.InvariantCultureIgnoreCase))
				{
					showFpos = true;
				}
				else if (arg.StartsWith("--info", StringComparison.InvariantCultureIgnoreCase))
				{
					showInfo = true;
				}
				else if (arg.StartsWith("--open", StringComparison.InvariantCultureIgnoreCase))
				{
					openOutputFilesInBrowser = true;
				}
				else if (arg.StartsWith("--search=", StringComparison.InvariantCultureIgnoreCase))
				{
					if (arg.Length > 9)
					{
						char[] delimiters = new[] { ',', ';' };
						string remainderOfString = arg[9..(arg.Length)];
						searchSubstringList = remainderOfString.Split(delimiters);
					}
					else
					{
						errorMessageDetail = "Please provide one or more items for search, e.g. --search=*GAME1*,DEFENDE";
						argumentValidity = ArgumentValidity.Invalid;
						break;
					}
				}
				else if (arg.StartsWith("--side=", StringComparison.InvariantCultureIgnoreCase))
				{
					// 7 is the length of "--side=". TryParse sets side to 0 when it fails, which
					// is why "*" must set it back to -1 explicitly.
					if (arg.Length > 7)
					{
						string remainderOfString = arg[7..(arg.Length)];
						bool readOk = int.TryParse(remainderOfString, out side);
						if (!readOk || (side != 0 && side != 1))
						{
							if (remainderOfString == "*")
							{
								side = -1;
							}
							else
							{
								errorMessageDetail = "Valid values for --side are 0, 1, or *, but you used " + remainderOfString;
								argumentValidity = ArgumentValidity.Invalid;
								break;
							}
						}
					}
					else
					{
						errorMessageDetail = "Valid values for --side are 0, 1, or *";
						argumentValidity = ArgumentValidity.Invalid;
						break;
					}
				}
				else if (String.Compare(arg,"--help", StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					errorMessageDetail = "Displaying help";
					argumentValidity = ArgumentValidity.Invalid;
					break;
				}
				else
				{
					errorMessageDetail = "Unrecognized qualifier, " + arg;
					argumentValidity = ArgumentValidity.Invalid;
					break;
				}
			}
			else if ((arg.StartsWith('/') && arg.LastIndexOf('/') == 0) || (arg.StartsWith('-') && !arg.StartsWith("--")))
			{
				// Several short switches can share one argument, so "/dfr" sets dump, fpos and
				// recurse; a '/' with another '/' after it starts an absolute path. Any 'h' in an
				// otherwise invalid group brings up help instead of an error.
				string switchesAllowed = "cdfior";
				// arg[1..] drops the leading '/' or '-', and every remaining letter must be one of
				// c, d, f, i, o or r, in either case.
				if (!BBCUtils.OnlyContainsAllowedLetters(switchesAllowed, arg[1..(arg.Length)]))
				{
					errorMessageDetail = "Unrecognized qualifier in " + arg;
					if (arg.Contains('h', StringComparison.InvariantCultureIgnoreCase))
					{
						errorMessageDetail = "Displaying help";
					}
					argumentValidity = ArgumentValidity.Invalid;
					break;
				}

				// Each flag is ORed in, so a switch set by an earlier argument stays set, and
				// "/dr" plus "-f" sets all three.
				dumpCatalogSectors = dumpCatalogSectors || arg.Contains('c', StringComparison.InvariantCultureIgnoreCase);
				diskDump = diskDump || arg.Contains('d', StringComparison.InvariantCultureIgnoreCase);
				showFpos = showFpos || arg.Contains('f', StringComparison.InvariantCultureIgnoreCase);
				showInfo = showInfo || arg.Contains('i', StringComparison.InvariantCultureIgnoreCase);
				openOutputFilesInBrowser = openOutputFilesInBrowser || arg.Contains('o', StringComparison.InvariantCultureIgnoreCase);
				recurseSubdirectoriesForWildcards = recurseSubdirectoriesForWildcards || arg.Contains('r', StringComparison.InvariantCultureIgnoreCase);
			}
			else
			{
				// A third positional argument is rejected here once both paths are taken, before
				// any file-system check.
				if (inputFilePath != "" && outputFilePath != "")
				{
					// we've already got input and output and this is some other arbitrary single file
					errorMessageDetail = "Too many arguments: " + arg;
					argumentValidity = ArgumentValidity.Invalid;
					break;
				}
				string currentDirectory = Directory.GetCurrentDirectory();
				string validityCheckArg = arg;
				string extension = Path.GetExtension(validityCheckArg ?? "");
				// If there is no extension and we haven't picked the input file yet, assume this is a path to a directory
				if (validityCheckArg != null && extension == "" && inputFilePath == "")
				{
					// A first positional argument with no extension gets ".?sd" added, so "games"
					// becomes "games.?sd" and matches both .ssd and .dsd.
					validityCheckArg += validityCheckArg.EndsWith('.') ? "?sd" : ".?sd";
				}

				FilePathValidity pathValidity = BBCUtils.ValidateFile(validityCheckArg??"", out string? fullyQualifiedInputFile, currentDirectory);
				// An existing or wildcard path fills the input slot first, then the output slot. A
				// third such path is rejected.
				if (pathValidity == FilePathValidity.Exists || pathValidity == FilePathValidity.Wildcard)
				{
					// Remember, we've just established this argument doesn't start with '-' or '/'
					if (inputFilePath == "")
					{
						inputFilePath = fullyQualifiedInputFile;
					}
					else
					{
						if (outputFilePath == "")
						{
							outputFilePath = fullyQualifiedInputFile;
						}
						else
						{
							errorMessageDetail = "Too many arguments: " + arg;
							argumentValidity = ArgumentValidity.Invalid;
							break;
						}
					}
					// Any wildcard path among the positional arguments marks the whole result
					// ValidWithWildcards.
					if (pathValidity == FilePathValidity.Wildcard)
					{
						argumentValidity = ArgumentValidity.ValidWithWildcards;
					}
				}
				else
				{
					if (inputFilePath == "")
					{
						errorMessageDetail = "Input file path " + arg + " does not exist or is inaccesible";
						argumentValidity = ArgumentValidity.Invalid;
						break;
					}
					else
					{
						if (outputFilePath == "")
						{
							// For the output slot only a path that does not exist yet is accepted.
							// Other failed results stop parsing with an error.
							if (pathValidity != FilePathValidity.DoesNotExist)
							{
								// The file didn't exist or is invalid, so we got this far, but it should still fail, and we don't want null reference complaints
								errorMessageDetail = "File path " + arg + " has valid syntax but may be nonexistent or inaccesible";
								argumentValidity = ArgumentValidity.Invalid;
								break;
							}
							else
							{
								// Our file is valid syntax and does not exist yet
								outputFilePath = fullyQualifiedInputFile;
							}
						}
					}
				}
				// Runs after every positional argument. While the output is still "", the
				// extension is empty, so both checks below pass and the format stays plain text.
				outputFormat = BBCUtils.GetFileFormatFromExtension(outputFilePath);
				string outputFileName = Path.GetFileNameWithoutExtension(outputFilePath);
				string outputFileExtension = Path.GetExtension(outputFilePath);
				// Output extensions ending in "sd" in any case, or holding '*' or '?', are
				// refused, so a disk image can never be chosen as the output.
				if (outputFileExtension.EndsWith("sd", StringComparison.InvariantCultureIgnoreCase) || outputFileExtension.Contains('*') || outputFileExtension.Contains('?'))
				{
					errorMessageDetail = "The output file extension is not allowed be .ssd or .dsd, and cannot contain wildcards,\nto avoid the posibility of overwriting disk images. The output file name part can be a wildcard, e.g. *.html would append .html to the input file name for the output.";
					argumentValidity = ArgumentValidity.Invalid;
					break;
				}
				// The name part may be "*" alone, meaning one output per input named after it, but
				// not "*x" or any '?'.
				if ((outputFileName.Contains('*') && outputFileName.Length > 1) || outputFileName.Contains('?'))
				{
					errorMessageDetail = "Wildcard output must be of the form *.<extension> where <extension> contains no wildcards, for example *.html";
					argumentValidity = ArgumentValidity.Invalid;
					break;
				}
			}
		}
		return argumentValidity;
	}
	/// <summary>
	/// Passes the usage text to BBCUtils.DisplayHelpMessage. The text lists the long switches and
	/// the short forms that ParseCommandLine accepts.
	/// </summary>
	private static void ShowHelp()
	{
		BBCUtils.DisplayHelpMessage(
		"\nBBCReadDiskImage [options] source [destination]\n" +
@"
Description:
  This reads .dsd and .ssd BBC Micro disk images, gives catalog and file information, in plain text, BBCode, or HTML.
  It can dump the entire image as escaped byte values, and allows export of all, or specific, files from the image.

  source       Specify the disk image input file. Wildcards can be used

  destination  Optionally specify the output file, or console if omitted. A .html or .htm destination file produces HMTL output,
               .bbcode produces BBCode, else it is plain text. All but plain text highlight different entities in color.

  --catalog                        Dump the catalog blocks in the first two sectors, in hex.
   /c or -c

  --directory=d1[,d2...]           Specify the directory letter to look in on the disk image. Default is all directories.

  --dump                           Dump the entire disc in hex.
   /d or -d

  --exclude=substr1[,substr2...]   Exclude source file matches containig the specified substring(s). You can use * and
                                   ? wildcards. Use commas to separate substrings, e.g. --exclude=.INF,.TXT

  --export=file1[,file2...]        Specify the file, or files, to export from the disk image. You can use * and ?
                                   wildcards. Use commas to separate substrings, e.g. --export=!BOOT,MYPROG*

  --force                          Force overwriting of existing output files WITHOUT PROMPTING. Use with care!
                                   Default prompt-before-overwrite lets you specify the first letter of Yes/No/All

  --info                           Give the same information that *INFO would

  --open-in-browser                Open all the output files in a browser window.
   /o or -o

  --recursive                      For wildcard input source file specifications, recurse into subfolders.
   /r or -r

  --search=substr1[,substr2...]    Search disk images for files matching the specified list of string(s). You can use
                                   * and ? wildcards. Use commas to separate substrings, e.g. --search=*graph*,turnip

  --side=<side>                    Specify side 0 or 1, corresponding to disk 0 or disk 2, or the default, * for both.

  --help                           Display this help.");
	}
}
