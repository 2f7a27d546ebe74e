namespace BRAVANIA.Services.Interfaces;

public interface IFilesService
{
    bool CreateDirectoy(string path, bool clean = false);

    void DeleteDirectory(string path);

    void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs);

    bool DeleteFile(string path);

    bool CreateFile(string path, bool clean);

    bool IsFileInUse(string filePath);

    void CopyFile(string source, string destination);

    void BackupFile(string source, string destPath);
}
