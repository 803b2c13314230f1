/*
 * Downloads Google Drive files by id with an API key, started from two editor context-menu
 * commands. One command reads a small version file and logs it next to the serialized current
 * version. The other writes the downloaded file into _savePath under its Drive name. Download
 * builds the Drive service, fetches the file's metadata, then streams the media into a
 * MemoryStream. Its progress handler passes the request and that stream to the chosen callback
 * once the status reaches Completed, and any exception is logged rather than rethrown.
 */
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class GDriveTest : MonoBehaviour
{
    [SerializeField] private string _versionFileId;
    [SerializeField] private string _buildFileId;
    [SerializeField] private string _apiKey;
    [SerializeField] private string _savePath;
    [SerializeField] private int _currentVersion;

    private const string _logStart = "[GDriveTest]";

    #region MY
    [ContextMenu("TestVersion")]
    private void TestVersion()
    {
        Download(_apiKey, _versionFileId, _savePath, CheckVersion);
    }
    [ContextMenu("TestBuild")]
    private void TestBuild()
    {
        Download(_apiKey, _buildFileId, _savePath, SaveBuild);
    }
    private void CheckVersion(FilesResource.GetRequest request, MemoryStream stream)
    {
        var res = MemoryStreamToString(stream);
        Logger.Log($"{_logStart} Cur version: {_currentVersion}; Online version: {res}");
    }
    private async void SaveBuild(FilesResource.GetRequest request, MemoryStream stream)
    {
        // Sends a second, blocking metadata request only to learn the file name, which becomes the
        // name of the saved file.
        var driveFile = request.Execute();        
        var buildName = driveFile.Name;
        var filePath = Path.Combine(_savePath, buildName);
        
        Logger.Log($"{_logStart} Build full save path: {filePath}");

        // Disposes the downloaded stream once it has been copied, so it can't be read again
        // afterwards.
        using (stream)
        {
            // FileMode.Create replaces any existing file with the same name in the save folder.
            using (Stream streamToWriteTo = File.Open(filePath, FileMode.Create))
            {
                // Writing the download left the position at the end, so without this rewind
                // nothing would be copied.
                stream.Position = 0;
                await stream.CopyToAsync(streamToWriteTo);
            }
        }
    }
    
    // ReSharper disable once AsyncVoidMethod
    private async void Download(string apiKey, string fileId, string savePath, Action<FilesResource.GetRequest, MemoryStream> onSuccess)
    {
        try
        {
            var service = new DriveService(new BaseClientService.Initializer
            {
                ApiKey = apiKey,
                ApplicationName = "Updater"
            });

            var request = service.Files.Get(fileId);

            // Blocking metadata call on the calling thread; it also fails early, into the catch,
            // for a bad id or key.
            var driveFile = request.Execute();
            Logger.Log($"{_logStart} File name: {driveFile.Name}");

            var stream = new MemoryStream();
            request.MediaDownloader.ProgressChanged +=
                delegate(IDownloadProgress progress)
                {
                    switch (progress.Status)
                    {
                        case DownloadStatus.Downloading:
                            {
                                Logger.Log($"{_logStart} {progress.BytesDownloaded}");
                                break;
                            }
                        case DownloadStatus.Completed:
                            {
                                Logger.Log($"{_logStart} Download completed!");
                                // The callback runs inside the progress event, before the awaited
                                // DownloadAsync returns, and it receives the stream already
                                // filled.
                                onSuccess?.Invoke(request, stream);
                                break;
                            }
                        case DownloadStatus.Failed:
                            {
                                Logger.Log($"{_logStart} Download failed!");
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                };

            // The method is async void, so callers can't await it; failures are only reported
            // through the catch below.
            await request.DownloadAsync(stream);
        }
        catch (Exception e)
        {
            Logger.LogError($"{_logStart} Msg: {e.Message}");
            Logger.LogError($"{_logStart} Source: {e.Source}");
            Logger.LogError($"{_logStart} Stack trace: {e.StackTrace}");
        }
    }

    private string MemoryStreamToString(MemoryStream memoryStream)
    {
        // Rewinds the stream so the reader starts from the first byte instead of the end.
        memoryStream.Position = 0;
        using (var reader = new StreamReader(memoryStream, Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }
    #endregion
}
