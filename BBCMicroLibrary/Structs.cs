/*
 * Defines two plain value types: one holding a file's catalogue details within a disk image, and
 * one pairing a console colour with a piece of text.
 */
using System;

namespace BBCMicroLibrary;

public struct BBCFileInfo {
    public int side;
    public string directory;
    public string fileName;
    public string lockStatus;
    public int loadAddress;
    public int executionAddress;
    public int fileLength;
    public int fileStartSector;
    public int offsetInDiskImage;
    public BBCFileInfo(int side, string directory, string filename, bool isLocked, int loadAddress, int executionAddress,
        int fileLength, int fileStartSector, int offsetInDiskImage) {
        this.side = side;
        this.directory = directory;
        this.fileName = filename;
        // The lock flag is stored as a one-character string, "L" when locked and a space
        // otherwise, so both cases have the same width.
        this.lockStatus = isLocked ? "L" : " ";
        this.loadAddress = loadAddress;
        this.executionAddress = executionAddress;
        this.fileLength = fileLength;
        this.fileStartSector = fileStartSector;
        this.offsetInDiskImage = offsetInDiskImage;
    }
}


public struct TextRun {
    public ConsoleColor Colour { get; set; }
    public string Text { get; set; }
    public TextRun(ConsoleColor colour, string text) {
        this.Colour = colour;
        this.Text = text;
    }
}
