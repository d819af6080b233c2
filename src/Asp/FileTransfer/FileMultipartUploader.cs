/*
 * Reads a multipart request body section by section. Each file section's stream goes to
 * SaveFileAsync, and text fields are collected in a KeyValueAccumulator. CleanupFilesAsync runs
 * once before the first section is read. After the loop the fields become Metadata and then
 * OnCompleteAsync runs, so fields sent after a file still reach it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Platform.Modules;

namespace Platform.Asp.FileTransfer
{
    public class FileMultipartUploader : FileUploader
    {
        public FileMultipartUploader(HttpContext context, CancellationToken cancellationToken = default(CancellationToken)) : base(context, cancellationToken)
        {
            FilePrefix += "MultiPart-";
        }

        /// <summary>
        /// Holds the disposition of the section being handled; after the loop it keeps the last one
        /// parsed.
        /// </summary>
        public ContentDispositionHeaderValue ContentDisposition { get; set; }

        public async override Task<IActionResult> ProcessAsync()
        {
            if (!MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
            {
                return new BadRequestResult();
            }

            var formAccumulator = new KeyValueAccumulator();
            var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(Request.ContentType), 10000);
            var reader = new MultipartReader(boundary, Request.Body);

            await CleanupFilesAsync();

            bool success = false;
            var section = await reader.ReadNextSectionAsync();
            while (section != null)
            {
                ContentDispositionHeaderValue contentDisposition;
                if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out contentDisposition))
                {
                    ContentDisposition = contentDisposition;
                    if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                    {
                        // A failed save ends the loop before success is set, so with no earlier
                        // saved file the request gets 500; if a file was already saved, the loop
                        // stops and the request still completes with 204.
                        if (!(await SaveFileAsync(section.Body)))
                        {
                            break;
                        }
                        success = true;
                    }
                    else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                    {
                        var key = HeaderUtilities.RemoveQuotes(contentDisposition.Name);
                        var encoding = MultipartRequestHelper.GetEncoding(section);

                        // leaveOpen stops the StreamReader from disposing the section body when
                        // the using block ends.
                        using (var streamReader = new StreamReader(section.Body, encoding, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
                        {
                            var value = await streamReader.ReadToEndAsync();
                            // A field sent as the text undefined, in any letter case, is stored as
                            // an empty string.
                            if (string.Equals(value, "undefined", StringComparison.OrdinalIgnoreCase))
                            {
                                value = String.Empty;
                            }
                            formAccumulator.Append(key.Value, value);

                            // ValueCount counts every appended value, so a key sent twice counts
                            // twice; the 5001st value throws.
                            if (formAccumulator.ValueCount > 5000)
                            {
                                throw new InvalidDataException(
                                    $"Form key count limit {5000} exceeded.");
                            }
                        }
                    }
                }

                // Drains any remaining section body that has not been consumed and
                // reads the headers for the next section.
                section = await reader.ReadNextSectionAsync();
            }

            // A request with only form fields, or with none, has no saved file and gets 500.
            if(!success)
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);

            Metadata = formAccumulator.GetResults();
            await OnCompleteAsync();

            return new NoContentResult();
        }
    }
}
