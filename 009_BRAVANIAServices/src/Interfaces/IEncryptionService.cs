using BRAVANIA.Common.Logger;

namespace BRAVANIA.Services.Interfaces;

public interface IEncryptionService
{
    bool EncryptAppSettings(string app_settings_file, string enc_app_settings_file);

    void DecryptAppSettings(string enc_app_settings_file, AmazonS3Model amazonS3Model);

    void EncryptFile(string anInputFile, string anOutputFile, string aKey);

    void DecryptFile(string anInputFile, string anOutputFile, string aKey);
}
