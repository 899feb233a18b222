using System;
using System.IO;
using System.Linq;

namespace EvteZa.FileRoller.Example
{
  /// <summary>
  /// Rolls FILE once, then lists its archive files in index order.
  /// Usage: FILE NUM_FILES_TO_KEEP [ARCHIVE_DIR] [OPTIONS], OPTIONS being names of
  /// NumericFileRoller.Options joined by commas.
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.Error.WriteLine("Usage: FILE NUM_FILES_TO_KEEP [ARCHIVE_DIR] [OPTIONS]");
        return 1;
      }
      NumericFileRoller.Options options = 0;
      if (args.Length > 3)
      {
        options = Enum.Parse<NumericFileRoller.Options>(args[3]);
      }
      NumericFileRoller roller = args.Length > 2
        ? new NumericFileRoller(args[0], args[2], int.Parse(args[1]), options)
        : new NumericFileRoller(args[0], int.Parse(args[1]), options);
      roller.Roll();
      foreach (FileInfo file in roller.ArchiveDirectory.GetFiles()
        .Where(f => roller.FileIsAnArchive(f.Name))
        .OrderBy(f => roller.GetFileIndex(f.Name)))
      {
        Console.WriteLine("{0} {1}", roller.GetFileIndex(file.Name), file.Name);
      }
      return 0;
    }
  }
}
