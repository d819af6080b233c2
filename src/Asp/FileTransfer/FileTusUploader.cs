/*
 * Serves a tus 1.0.0 resumable upload endpoint, with ProcessAsync picking a handler from the HTTP
 * method or an override header. POST creates an upload and stores its metadata string, or for a
 * final concatenation streams existing part files into a new upload. PATCH appends the body at a
 * checked offset, HEAD reports offset and length, DELETE removes an upload's files and OPTIONS
 * lists extensions. The stored metadata string holds the client's Upload-Metadata and then
 * ';'-separated entries such as length=N and partial, which later requests parse to decide when
 * OnCompleteAsync runs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Platform.Modules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Asp.FileTransfer
{
    public class FileTusUploader : FileUploader
    {
        public FileTusUploader(HttpContext context,CancellationToken cancellationToken) : base(context, cancellationToken)
        {
            FilePrefix += "Tus-";
            // 2^40 / 8 = 137438953472 bytes, 128 GiB; POST rejects larger declared lengths and
            // OPTIONS advertises this value.
            MaximumFileSize = 1099511627776 / 8;
        }

        public long MaximumFileSize { get; set; }


        /// <summary>
        /// Every caller returns 412 on false. The header must equal 1.0.0 exactly, and a missing
        /// header gives null, which also fails. Tus-Resumable and Cache-Control are set on the
        /// response either way.
        /// </summary>
        bool CheckVersion()
        {
            Response.Headers["Tus-Resumable"] = "1.0.0";
            Response.Headers["Cache-Control"] = "no-store";
            if (Request.Headers["Tus-Resumable"].FirstOrDefault() != "1.0.0")
            {
                Response.Headers["Tus-Version"] = "1.0.0";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Parses only the text before the first ';', so appended entries like length=N are
        /// ignored, and within it only the text before the first ':'. Each comma-separated entry
        /// with exactly two space-separated parts becomes a key and a UTF-8 decoded base64 value,
        /// and other entries are dropped. Invalid base64 makes Convert.FromBase64String throw
        /// FormatException.
        /// </summary>
        Dictionary<string, StringValues> ExtractMetaData(string meta)
        {
            meta = meta.Split(';')[0];
            var metadata = new KeyValueAccumulator();
            var keys = meta.Split(':')[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var key in keys)
            {
                var pair = key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length == 2)
                    metadata.Append(pair[0], Encoding.UTF8.GetString(Convert.FromBase64String(pair[1])));
            }
            return metadata.GetResults();
        }

        /// <summary>
        /// Takes the first ';' entry starting with length=, so when POST and a later PATCH both
        /// appended one, the first wins; 'x;length=100;partial' gives 100. With no such entry or an
        /// unparsable number it returns null, the deferred case.
        /// </summary>
        long? GetTotalLengthFromMetaData(string meta)
        {
            return long.TryParse(meta.Split(';').Where(i=>i.StartsWith("length=")).FirstOrDefault()?.Substring("length=".Length) ?? "", out var length) ? length : (long?)null;
        }

        /// <summary>
        /// True when any ';' entry is exactly partial, as POST appends for Upload-Concat: partial.
        /// </summary>
        bool IsPartialFromMetaData(string meta)
        {
            return meta.Split(';').Where(i => i == "partial").FirstOrDefault() != null;
        }

        /// <summary>
        /// Rejects null or empty, '.' and '..', and any character from
        /// Path.GetInvalidFileNameChars, which includes '/', so the name cannot carry a directory
        /// part.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public async override Task<IActionResult> ProcessAsync()
        {
            if (MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
                return new BadRequestResult();

            // An override value is matched exactly as sent, while Request.Method is upper-cased
            // first; any other method, such as GET, gets 400.
            var method = Request.Headers["X-HTTP-Method-Override"].FirstOrDefault();
            if (String.IsNullOrEmpty(method))
                method = Request.Method.ToUpper();

            switch (method)
            {
                case "POST":
                    return await Post();
                case "OPTIONS":
                    return Options();
                case "HEAD":
                    return await Head();
                case "PATCH":
                    return await Patch();
                case "DELETE":
                    return await Delete();
            }

            return new BadRequestResult();
        }


        public async Task<IActionResult> Post()
        {
            if (!CheckVersion())
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);

            string meta = Request.Headers["Upload-Metadata"].FirstOrDefault() ?? "";
            // Only the exact value 1 defers the length; any other value, or none, requires
            // Upload-Length.
            bool defer = Request.Headers["Upload-Defer-Length"].FirstOrDefault() == "1";
            string concatination = Request.Headers["Upload-Concat"].FirstOrDefault() ?? "";
            if (concatination=="partial")
                meta += ";partial";

            // For 'final;a b' the parts a and b are appended in that order through SaveFileAsync.
            // The list is split on single spaces, so a double space yields an empty name, which
            // IsPlainFileName rejects with 400.
            if (concatination.StartsWith("final;"))
            {
                var files = concatination.Substring("final;".Length).Split(' ');
                if (files.Any(f => !IsPlainFileName(f)))
                    return new BadRequestResult();

                foreach (var file in files)
                { 
                    using (var partStream=new FileStream(GetUploadFilePath(file),FileMode.Open,FileAccess.Read,FileShare.Read))
                    {
                        if (!await SaveFileAsync(partStream))
                        {
                            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
                        }                        
                        partStream.Close();
                    }
                }
                await CleanupFilesAsync();
                Metadata=ExtractMetaData(meta);
                await OnCompleteAsync();
                // Part files and their metadata files are deleted only after OnCompleteAsync
                // returns, so a failed save or completion leaves them in place.
                foreach (var file in files)
                {
                    var path = GetUploadFilePath(file);
                    if (System.IO.File.Exists(path))
                        System.IO.File.Delete(path);
                    path= GetMetadataFilePath(file);
                    if (System.IO.File.Exists(path))
                        System.IO.File.Delete(path);
                }
                return new CreatedResult(FileName, null);
            }

            long length = 0;
            if (!defer)
            {
                if (!long.TryParse(Request.Headers["Upload-Length"].FirstOrDefault(), out length))
                {
                    return new BadRequestResult();
                }

                if (length > MaximumFileSize)
                {                    
                    return new StatusCodeResult(StatusCodes.Status413PayloadTooLarge);
                }

                // With Upload-Length 500 and no client metadata the stored string is
                // ';length=500', which HEAD and PATCH read back later.
                meta += $";length={length}";
            }

            await CleanupFilesAsync();

            await CreateFileAsync();

            await SaveMetaDataAsync(meta);

            // Invariant culture keeps day and month names in English for this HTTP date format,
            // and local time is converted to UTC before formatting.
            Response.Headers["Upload-Expires"] = (DateTime.Now + Expiration).ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
            return new CreatedResult(FileName, null);
        }


        public async Task<IActionResult> Head()
        {
            if (!CheckVersion())
            {
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);
            }

            await CleanupFilesAsync();

            // FileName is the last path segment: '/files/abc' gives abc, while a trailing slash
            // gives an empty name and 400.
            FileName=Request.Path.Value.Split('/').LastOrDefault();
            if (!IsPlainFileName(FileName))
                return new BadRequestResult();

            long length = 0;

            if (System.IO.File.Exists(UploadFileName))
            {
                length = new System.IO.FileInfo(UploadFileName).Length;
            }
            else
                return new NotFoundResult();

            string meta = "";
            if (System.IO.File.Exists(MetaDataFileName))
            {
                meta = await LoadMetaDataAsync();
            }

            // No stored length entry means the length is still deferred, so the reply carries
            // Upload-Defer-Length instead of Upload-Length.
            var totalLength = GetTotalLengthFromMetaData(meta);
            if (totalLength==null)
            {
                Response.Headers["Upload-Defer-Length"] = "1";
            }
            else
            {
                Response.Headers["Upload-Length"] = totalLength.ToString();
            }

            // Only the client's metadata before the first ';' is echoed; 'k v;length=10;partial'
            // gives 'k v'.
            var resultMeta = meta.Split(';')[0].Trim();
            if (!String.IsNullOrEmpty(resultMeta))
                Response.Headers["Upload-Metadata"]=resultMeta;

            // The offset is the number of bytes already on disk.
            Response.Headers["Upload-Offset"]=length.ToString();            
            return new OkResult();
        }
                

        public async Task<IActionResult> Patch()
        {
            if (!CheckVersion())
            {
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);
            }

            FileName=Request.Path.Value.Split('/').LastOrDefault();
            if (!IsPlainFileName(FileName))
                return new BadRequestResult();

            if (!long.TryParse(Request.Headers["Upload-Offset"].FirstOrDefault(), out var uploadOffset))
            {
                return new BadRequestResult();
            }

            long length = 0;

            // Without an upload file only offset 0 is allowed, and it counts as an empty upload;
            // any other offset gets 410.
            if (System.IO.File.Exists(UploadFileName))
            {
                length = new System.IO.FileInfo(UploadFileName).Length;
            }
            else if (uploadOffset!=0)
            {
                return new StatusCodeResult(StatusCodes.Status410Gone);
            }

            // A 100-byte file with Upload-Offset 80 gets 409, so a client must take the offset
            // from HEAD.
            if (length!=uploadOffset)
            {
                return new StatusCodeResult(StatusCodes.Status409Conflict);
            }

            string meta = "";
            if (System.IO.File.Exists(MetaDataFileName))
            {
                meta = await LoadMetaDataAsync();
            }
            Metadata=ExtractMetaData(meta);

            // Saves a late Upload-Length; the check below uses it too.
            if (long.TryParse(Request.Headers["Upload-Length"].FirstOrDefault(), out var uploadLength))
            {
                meta += $";length={uploadLength}";
                await SaveMetaDataAsync(meta);
            }

            bool success=await SaveFileAsync(Request.Body);
            // The length is reread from disk, so Upload-Offset reports what was stored even when
            // the save returns false.
            length = new System.IO.FileInfo(UploadFileName).Length;                       

            Response.Headers["Upload-Offset"]=length.ToString();
            Response.Headers["Upload-Expires"]=(DateTime.Now + Expiration).ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);

            // Completion fires only when the saved bytes equal the known total length, and not for
            // partial uploads. A still deferred length never matches, since null is not equal to any number.
            if (success && length==GetTotalLengthFromMetaData(meta) && !IsPartialFromMetaData(meta))
                await OnCompleteAsync();

            return new NoContentResult();
        }


        public async Task<IActionResult> Delete()
        {
            if (!CheckVersion())
            {
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);
            }

            FileName=Request.Path.Value.Split('/').LastOrDefault();
            if (!IsPlainFileName(FileName))
                return new BadRequestResult();

            await DeleteSessionFilesAsync();
            return new NoContentResult();
        }


        /// <summary>
        /// Runs without CheckVersion, so a request lacking Tus-Resumable still learns the version,
        /// maximum size and extensions.
        /// </summary>
        public IActionResult Options()
        {
            Response.Headers["Tus-Resumable"] = "1.0.0";
            Response.Headers["Tus-Version"] = "1.0.0";
            Response.Headers["Tus-Max-Size"] = MaximumFileSize.ToString();
            Response.Headers["Tus-Extension"] = "creation,creation-defer-length,expiration,termination,concatenation";
            Response.Headers["Cache-Control"] = "no-store";
            return new NoContentResult();
        }
    }
}
