using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Platform.Asp.FileTransfer
{
    /// <summary>
    /// Base for uploads: each instance owns one upload file and one metadata file in FilePath, both
    /// named from FilePrefix and FileName. Subclasses implement ProcessAsync.
    /// </summary>
    public abstract class FileUploader
    {
        protected readonly HttpRequest Request;
        protected readonly HttpResponse Response;
        public CancellationToken CancellationToken;

        public FileUploader(HttpContext context, CancellationToken cancellationToken=default(CancellationToken))
        {
            Request = context.Request;
            Response = context.Response;
            FilePrefix = "WebApi-Uploader-";
            FilePath = Path.GetTempPath();
            // FileName is set here, so UploadFileName and MetaDataFileName are fixed unless
            // FileName is reassigned. Reassign it before any file is touched.
            FileName = CreateFileName();
            Expiration = TimeSpan.FromHours(4);
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// The prefix used for all temporary file names that are used for managing uploads
        /// Used to easily clear old upload files.
        /// </summary>
        public string FilePrefix { get; set; }

        /// <summary>
        /// The path where uploaded files are temporarily stored while processing
        /// into the final target location.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// An optional explicit file name for the uploaded file on disk.
        ///
        /// If not assigned a GUID filename is generated on the fly. If the file
        /// is intended to be moved you should assign this filename explicitly.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Session files are temporarily stored while processing. These temporary files
        /// are removed by the cleanup once they have not been accessed for this duration.
        /// </summary>
        public TimeSpan Expiration { get; set; }

        /// <summary>
        /// Key/value dictionary uploaded to the server as part of the upload.
        ///
        /// Can be used to pass any client values containing upload tracking and status.
        /// </summary>
        public Dictionary<string, StringValues> Metadata { get; protected set; }

        /// <summary>
        /// Full path to the file written on disk as a unique temporary file.
        /// </summary>
        public string UploadFileName => Path.Combine(FilePath, FilePrefix + "Upload-" + FileName + ".tmp");

        /// <summary>
        /// Full path to the metadata file written on disk as a unique temp file.
        /// </summary>
        public string MetaDataFileName => Path.Combine(FilePath, FilePrefix + "metadata-" + FileName + ".tmp");

        /// <summary>
        /// An optional event handler fired when progress occurs for an upload.
        /// Event Handler is passed the same instance of the uploader.
        /// </summary>
        public Func<FileUploader, Task> ProgressAsyncCallback { get; set; }

        /// <summary>
        /// An optional event handler fired when an upload is complete.
        /// Event handle is passed the same instance of the uploader.
        /// </summary>
        public Func<FileUploader, Task> CompleteAsyncCallback { get; set; }


        protected virtual Task OnProgressAsync()
        {
            if (ProgressAsyncCallback == null)
            {
                return Task.CompletedTask;
            }

            return ProgressAsyncCallback(this);
        }

        protected virtual Task OnCompleteAsync()
        {
            if (CompleteAsyncCallback == null)
            {
                return Task.CompletedTask;
            }

            return CompleteAsyncCallback(this);
        }

        protected virtual string CreateFileName()
        {
            // Gives 32 uppercase hex characters with no hyphens, which is safe to put in a file
            // name.
            return Guid.NewGuid().ToString().ToUpper().Replace("-", "");
        }
        protected virtual string GetFilenameFromRequest()
        {
            // Takes the text after the last '/'. A path ending in '/' gives an empty name.
            return Request.Path.Value.Split('/').LastOrDefault();
        }

        /// <summary>
        /// Same layout as UploadFileName but for any name, so files of another upload can be found.
        /// Prefix "WebApi-Uploader-" and name "ABC" give "WebApi-Uploader-Upload-ABC.tmp" in
        /// FilePath.
        /// </summary>
        protected virtual string GetUploadFilePath(string filename)
        {
            return Path.Combine(FilePath, FilePrefix + "Upload-" + filename + ".tmp");
        }

        protected virtual string GetMetadataFilePath(string filename)
        {
            return Path.Combine(FilePath, FilePrefix + "metadata-" + filename + ".tmp");
        }

        protected virtual Task SaveMetaDataAsync(string meta)
        {
            var factory = new TaskFactory();
            // Runs the synchronous write on a worker task and replaces any metadata written
            // earlier.
            return factory.StartNew(() => File.WriteAllText(MetaDataFileName, meta));
        }

        protected virtual Task<string> LoadMetaDataAsync()
        {
            var factory = new TaskFactory();
            return factory.StartNew(() => File.ReadAllText(MetaDataFileName));
        }

        /// <summary>
        /// Deletes only this instance's two files. A file that does not exist is skipped.
        /// </summary>
        protected Task DeleteSessionFilesAsync()
        {
            var factory = new TaskFactory();
            return factory.StartNew(() =>
            {
                if (File.Exists(UploadFileName))
                {
                    File.Delete(UploadFileName);
                }

                if (File.Exists(MetaDataFileName))
                {
                    File.Delete(MetaDataFileName);
                }

            });

        }

        /// <summary>
        /// Sweeps every file in FilePath whose name starts with FilePrefix, from any upload, once
        /// it has not been accessed for Expiration. A file that cannot be deleted is left for a
        /// later sweep.
        /// </summary>
        protected Task CleanupFilesAsync()
        {
            var factory = new TaskFactory();
            return factory.StartNew(() =>
            {
                DateTime now = DateTime.Now;


                foreach (var file in Directory.GetFiles(FilePath, FilePrefix + "*")
                    .Select(f => new FileInfo(f))
                    .Where(f => now > (f.LastAccessTime + this.Expiration)) )
                {
                    try
                    {
                        // Cancellation stops the sweep between files. Files already deleted stay
                        // deleted.
                        if (CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        File.Delete(file.FullName);
                    }
                    catch(Exception)
                    {
                        // most likely access error meaning the file in use - most likely recently used 
                    }
                }

            });
        }
        
        /// <summary>
        /// Creates the file or truncates it to zero length, so a new upload never appends to old
        /// data.
        /// </summary>
        protected virtual Task CreateFileAsync()
        {
            return new TaskFactory().StartNew(() =>
            {
                using (var fs = File.Create(UploadFileName))
                {
                    fs.Close();
                }
            });
        }

        /// <summary>
        /// Saves an uploaded file to its temporary location.
        /// </summary>
        /// <param name="source">The stream to append to the upload file.</param>
        /// <returns>False if the upload was cancelled or reading failed, otherwise true.</returns>
        protected virtual async Task<bool> SaveFileAsync(Stream source)
        {
            var buffer = new byte[8192];

            // Append mode adds each chunk after the data already saved. FileShare.Read lets
            // readers open the file during the write.
            using (var stream = new FileStream(UploadFileName, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                while (true)
                {
                    // Checked once per 8 KB block. Returning false keeps the partial data already
                    // written.
                    if (CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    try
                    {
                        int countRead = await source.ReadAsync(buffer, 0, buffer.Length, CancellationToken);
                        // A read of zero bytes marks the end of the source.
                        if (countRead == 0)
                        {
                            break;
                        }

                        await stream.WriteAsync(buffer, 0, countRead, CancellationToken);
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    // Runs after every block, so the callback can fire many times for one chunk.
                    await OnProgressAsync();
                }
                stream.Close();
            }

            return true;
        }
        
        public abstract Task<IActionResult> ProcessAsync();
    }
}
