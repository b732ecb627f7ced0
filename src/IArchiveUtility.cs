/*
 * The public operations of ArchiveUtility: creating and installing user archives and cleaning or
 * deleting user files on the controller.
 */
using System;
using System.Collections.Generic;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Moves user archives to and from the controller's web server.
  /// </summary>
  public interface IArchiveUtility {
    void CreateArchive(String filePath);
    void InstallArchive(String filePath);
    void CleanArchiveUserDirectory(String userDirectoryPath);
    void DeleteRamdiskUserFiles(String userDirectoryPath, List<String> fileNameList);
  }
}
