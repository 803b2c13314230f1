// Stand-in for the Google Drive API client (Google.Apis.Services, Google.Apis.Drive.v3, Google.Apis.Download): serves the files of a
// local folder (environment variable GDRIVE_LOCAL_FOLDER, default <temp>/gdrive); a file's Id is its file name.
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Apis.Download;
using Google.Apis.Services;

namespace Google.Apis.Services
{
    public class BaseClientService
    {
        public class Initializer
        {
            public string ApiKey { get; set; }
            public string ApplicationName { get; set; }
        }

        /// <summary>
        /// The initializer is ignored here, so the API key and application name reach no request,
        /// unlike the real client, which sends them with its calls.
        /// </summary>
        protected BaseClientService(Initializer initializer)
        {
        }
    }
}

namespace Google.Apis.Download
{
    public enum DownloadStatus
    {
        NotStarted,
        Downloading,
        Completed,
        Failed
    }

    public interface IDownloadProgress
    {
        DownloadStatus Status { get; }
        long BytesDownloaded { get; }
        Exception Exception { get; }
    }

    public class DownloadProgress : IDownloadProgress
    {
        public DownloadStatus Status { get; set; }
        public long BytesDownloaded { get; set; }
        public Exception Exception { get; set; }
    }

    public class MediaDownloader
    {
        public event Action<IDownloadProgress> ProgressChanged;

        internal IDownloadProgress Report(DownloadStatus status, long bytes, Exception exception = null)
        {
            var progress = new DownloadProgress { Status = status, BytesDownloaded = bytes, Exception = exception };
            ProgressChanged?.Invoke(progress);
            return progress;
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
    }
}

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public FilesResource Files { get; }

        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource();
        }

        public static string LocalFolder =>
            Environment.GetEnvironmentVariable("GDRIVE_LOCAL_FOLDER") is string folder && folder.Length > 0
                ? folder
                : Path.Combine(Path.GetTempPath(), "gdrive");
    }

    public class FilesResource
    {
        public GetRequest Get(string fileId) => new GetRequest(fileId);

        public class GetRequest
        {
            private readonly string _path;

            public string FileId { get; }
            public MediaDownloader MediaDownloader { get; } = new MediaDownloader();

            public GetRequest(string fileId)
            {
                FileId = fileId;
                _path = Path.Combine(DriveService.LocalFolder, Path.GetFileName(fileId ?? ""));
            }

            public Data.File Execute()
            {
                var info = new FileInfo(_path);
                if (!info.Exists)
                {
                    // A missing file throws FileNotFoundException in this stub, where the real
                    // client throws Google.GoogleApiException.
                    throw new FileNotFoundException($"File not found: {FileId}", _path);
                }

                return new Data.File { Id = FileId, Name = info.Name, Size = info.Length };
            }

            public async Task<IDownloadProgress> DownloadAsync(Stream stream)
            {
                if (!System.IO.File.Exists(_path))
                {
                    return MediaDownloader.Report(DownloadStatus.Failed, 0, new FileNotFoundException($"File not found: {FileId}", _path));
                }

                byte[] bytes = System.IO.File.ReadAllBytes(_path);
                // Progress is reported once before and once after the whole write here; the real
                // downloader reports after each chunk.
                MediaDownloader.Report(DownloadStatus.Downloading, 0);
                await stream.WriteAsync(bytes, 0, bytes.Length);
                return MediaDownloader.Report(DownloadStatus.Completed, bytes.Length);
            }
        }
    }
}
