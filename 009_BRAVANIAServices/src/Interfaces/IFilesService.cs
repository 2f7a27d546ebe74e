namespace BRAVANIA.Services.Interfaces;

public interface IFilesService
{
    bool CreateDirectoy(string path, bool clean = false);

    void DeleteDirectory(string path);

    void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs);

    bool DeleteFile(string path);

    bool CreateFile(string path, bool clean);

    bool IsFileInUse(string filePath);

    bool CopyFile(string source, string destination);

    bool BackupFile(string source, string destPath);
}
