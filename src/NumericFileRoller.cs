using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvteZa.FileRoller
{
  /// <summary>
  /// Class for rolling numeric files. On a roll, if the KeepSourceFile flag is set, the source file is copied to the archive folder with a numeric index added to the end of the file. The file is named {nameOfFile}.{currentFileIndex}.{extension}. If there were already archive files, the new file index is incremented, following the sequence provided. If the KeepSourceFile flag is not set, the source file is moved rather than copied.
  /// </summary>
  /// <remarks>
  /// On a roll, if the source file does not exist, it is silently ignored and no roll is performed.
  /// If the NumFilesToKeep is greater then the number of actual archved files, then the source file is rolled as if it has been rolled backwards.
  /// If the NumFilesToKeep is smaller than the number of archived files, then the oldest ones are deleted.
  /// You are responsible for calling Roll whenewer you wish to initiate a roll of the source files.
  /// Argument exceptions might be thrown for some rare invalid arguments.
  /// </remarks>
  public class NumericFileRoller
  {
    /// <summary>
    /// Options for rolling a file.
    /// ReverseOrder reverses the sequence in which the archived file are written. By default, the source file is moved in sequence, incrementing the number used as an index.
    /// KeepSourceFile keeps the source file intact when rolling. By default, the file is moved when rolling and the source file is deleted.
    /// </summary>
    [Flags]
    public enum Options
    {
      /// <summary>
      /// Flag values are distinct bits so both options can be combined.
      /// </summary>
      KeepSourceFile = 2,
      ReverseOrder = 1
    }

    public FileInfo File { get; private set; }
    public DirectoryInfo ArchiveDirectory { get; private set; }
    public int NumFilesToKeep { get; private set; }
    public Options SelectedOptions { get; private set; }
    
    /// <summary>
    /// Matches archive names such as "log.3.txt"; group 1 captures the index digits.
    /// </summary>
    private string FilePattern { get { return string.Format(@"^{0}\.([0-9]+){1}$", Regex.Escape(FileNameWithoutExtension), Regex.Escape(File.Extension)); } }
    public string FileNameWithoutExtension { get { return Path.GetFileNameWithoutExtension(File.Name); } }
    public bool HasArchiveFiles { get { return GetArchiveFiles().Any(f => Regex.IsMatch(f.Name, FilePattern)); } }
    /// <summary>
    /// With three files to keep, indexes run 0 to 2, so the last index is 2.
    /// </summary>
    public int LastIndex { get { return NumFilesToKeep - 1; } }
    
    /// <summary>
    /// Initializes a NumericFileRoller class. Uses the source file directory as the archive directory. Creates the directory if it does not exists.
    /// </summary>
    /// <param name="filePath">Fullname of the source file.</param>
    /// <param name="numFilesToKeep">Number of files to keep when rolling backup. The oldest ones are deleted.</param>
    /// <param name="options">Set of options for the rotation of files.</param>
    public NumericFileRoller(string filePath, int numFilesToKeep, Options options)
    {
      // The archive folder defaults to the folder holding the source file.
      InitFileRoller(filePath, new FileInfo(filePath).Directory.FullName, numFilesToKeep, options);
    }

    /// <summary>
    /// Initializes a NumericFileRoller class. Sets the directory to keep archived files in. Creates the archive directory if it does not exists.
    /// </summary>
    /// <param name="filePath">Fullname of the source file.</param>
    /// <param name="archivePath">Directory in which the archive files will be kept.</param>
    /// <param name="numFilesToKeep">Number of files to keep when rolling backup. The oldest ones are deleted.</param>
    /// <param name="options">Set of options for the rotation of files.</param>
    public NumericFileRoller(string filePath, string archivePath, int numFilesToKeep, Options options)
    {
      InitFileRoller(filePath, archivePath, numFilesToKeep, options);
    }

    private void InitFileRoller(string filePath, string archivePath, int numFilesToKeep, Options options)
    {
      File = new FileInfo(filePath);
      ArchiveDirectory = new DirectoryInfo(archivePath);
      NumFilesToKeep = numFilesToKeep;
      SelectedOptions = options;
      //Create the archive directory if it does not exists.
      if (!ArchiveDirectory.Exists)
      {
        ArchiveDirectory.Create();
      }
    }

    /// <summary>
    /// Perform a roll with the properties set in NumericFileRoller.
    /// If the source does not exist, it is silently ignored and no rool is performed.
    /// Argument exceptions might be thrown for some rare invalid arguments.
    /// </summary>
    public void Roll()
    {
      // Zero copies to keep means nothing is archived and the source is left untouched.
      if (NumFilesToKeep == 0)
      {
        return;
      }

      // Refresh is needed because FileInfo caches Exists from an earlier check.
      File.Refresh();
      if (!File.Exists)
      {
        return;
      }

      //If ReverseOrder is true we need to update all archive files each roll.
      if (SelectedOptions.HasFlag(Options.ReverseOrder))
      {
        //Get the files to stay in the archive folder.
        IEnumerable<FileInfo> files = GetArchiveFiles().OrderBy(f => GetFileIndex(f.Name)).Take(NumFilesToKeep - 1);
        //Get the files to remove from archive folder.
        IEnumerable<FileInfo> filesToRemove = GetArchiveFiles().Except(files, new FileInfoFilePathEqualityComparer());
        // Files beyond the keep count are deleted before renaming, so the lowest kept indexes are
        // the newest.
        DeleteFiles(filesToRemove);
        // Kept copies shift up starting at 1, leaving index 0 free for the new copy.
        ReIndex(files, 1);
        //Archive the new file.
        ArchiveFile(0);
        return;
      }

      if (HasArchiveFiles)
      {
        // Once the top index reaches the last slot, the newest copies are packed down from 0 so
        // the next index fits.
        if (GetCurrentIndex() >= LastIndex)
        {
          //Get the files to stay in the archive folder.
          IEnumerable<FileInfo> files = GetArchiveFiles().OrderByDescending(f => GetFileIndex(f.Name)).Take(NumFilesToKeep - 1).Reverse();
          //Get the files to remove from archive folder.
          IEnumerable<FileInfo> filesToRemove = GetArchiveFiles().Except(files, new FileInfoFilePathEqualityComparer());
          DeleteFiles(filesToRemove);
          // With four to keep and indexes 0 to 3, copies 1 to 3 become 0 to 2 and the new file
          // gets 3.
          ReIndex(files, 0);
        }
        // The current index is read again here because reindexing may have lowered it, or left no
        // archive at all when only one file is kept.
        ArchiveFile(HasArchiveFiles ? GetCurrentIndex() + 1 : 0);
        return;
      }
      ArchiveFile(0);
    }

    private void ArchiveFile(int index)
    {
      string destPath = GetFilePathWithIndex(index);
      if (SelectedOptions.HasFlag(Options.KeepSourceFile))
      {
        File.CopyTo(destPath);
        return;
      }
      // A new FileInfo is moved so the File property keeps pointing at the source path.
      new FileInfo(File.FullName).MoveTo(destPath);
    }

    /// <summary>
    /// Gets the file name of an archive file given the specified index
    /// </summary>
    public string GetFileNameWithIndex(int index)
    {
      return string.Format("{0}.{1}{2}", FileNameWithoutExtension, index, File.Extension);
    }

    /// <summary>
    /// Gets the path of an archive file given the specified index
    /// </summary>
    public string GetFilePathWithIndex(int index)
    {
      return Path.Combine(ArchiveDirectory.ToString(), GetFileNameWithIndex(index));
    }

    /// <summary>
    /// Gets the largest index of archived files. Throws an exception if there are no archived files.
    /// </summary>
    public int GetCurrentIndex()
    {
      if (!HasArchiveFiles)
      {
        throw new Exception("No archive file exist. Verify if there is at least one archive file exists before trying to get current index." + 
          "You can use HasArchiveFiles to do that.");
      }
      // Names that fail the pattern count as 0, but GetArchiveFiles already filters them out.
      return GetArchiveFiles().Max(
        f =>
          {
            Match match = Regex.Match(f.Name, FilePattern);
            if (match.Success)
            {
              return int.Parse(match.Groups[1].Value);
            }
            return 0;
          });
    }

    /// <summary>
    /// Gets the index in file name. Throws an exception if it is not an archive file.
    /// </summary>
    public int GetFileIndex(string fileName)
    {
      Match match = Regex.Match(fileName, FilePattern);
      if (match.Success)
      {
        return int.Parse(match.Groups[1].Value);
      }
      throw new Exception("This file is not an archive file. Verify if file is an archive with FileIsAnArchive before trying to get index.");
    }

    /// <summary>
    /// Verify if file is an archive with the source file name and selected extension.
    /// </summary>
    public bool FileIsAnArchive(string fileName)
    {
      return Regex.IsMatch(fileName, FilePattern);
    }

    /// <summary>
    /// Get all archive files as defined with filename and filename pattern.
    /// </summary>
    private IEnumerable<FileInfo> GetArchiveFiles()
    {
      return ArchiveDirectory.GetFiles().Where(
        f => Regex.IsMatch(f.Name, FilePattern));
    }

    private void DeleteFiles(IEnumerable<FileInfo> files)
    {
      foreach (FileInfo file in files)
      {
        file.Delete();
      }
    }

    private void ReIndex(IEnumerable<FileInfo> files, int startIndex)
    {
      int nextIndex = startIndex;
      files = files.ToList();
      //This forces unneeded intermediate steps. Would be best to avoid it, but skipping it makes other
      //more complex procedures necessary. I have accepted the tradeoff for performance.
      foreach (FileInfo file in files)
      {
        //Temporarily rename files to avoid writing over them with next index. We do that to ensure the index of the original file stays the same when reordering.
        MoveToWithDates(file, file.FullName + ".tmp");
      }
      // The list holds the same FileInfo objects, which now point at their temporary names.
      foreach (FileInfo file in files)
      {
        MoveToWithDates(file, GetFilePathWithIndex(nextIndex));
        nextIndex++;
      }
    }

    /// <summary>
    /// Moving a file may alter its timestamps, so they are saved and set back to keep the original
    /// dates.
    /// </summary>
    private static void MoveToWithDates(FileInfo file, string newPath)
    {
      DateTime originalCreationTime = file.CreationTime;
      DateTime originalLastWriteTime = file.LastWriteTime;
      DateTime originalLastAccessTime = file.LastAccessTime;
      file.MoveTo(newPath);
      file.CreationTime = originalCreationTime;
      file.LastWriteTime = originalLastWriteTime;
      file.LastAccessTime = originalLastAccessTime;
    }
  }
}
