/*
 * Treats two FileInfo objects as equal when their full paths match ignoring case, as Except needs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvteZa.FileRoller
{
  public class FileInfoFilePathEqualityComparer : EqualityComparer<FileInfo>
  {
    public override bool Equals(FileInfo file1, FileInfo file2)
    {
      return string.Compare(file1.FullName, file2.FullName, true) == 0;
    }

    public override int GetHashCode(FileInfo file)
    {
      // Uses current-culture case-insensitive hashing, matching Equals, so equal paths hash alike.
      return StringComparer.CurrentCultureIgnoreCase.GetHashCode(file.FullName);
    }
  }
}
