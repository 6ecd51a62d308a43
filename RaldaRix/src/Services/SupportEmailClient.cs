using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RaldaRix.Services
{
    public class SupportEmailClient
    {
        private readonly AiClient _apiClient;
        private readonly HttpClient _httpClient;
        private readonly List<string> _supportEndpointCandidates;
        private const string DefaultSupportServiceUrl = "https://support-mail.example/send-support-email";
        private const string SupportRecipientEmail = "support@helpdesk.example";


        public SupportEmailClient(AiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _httpClient = new HttpClient();
            _supportEndpointCandidates = BuildSupportEndpointCandidates();
        }

        /// <summary>
        /// Never throws for ordinary failures. Validation errors, I/O errors and send errors all
        /// come back as an unsuccessful SupportEmailResult. Progress runs 0.1, 0.2, a share of 0.2
        /// to 0.8 per file, 0.8, then 1.0.
        /// </summary>
        public async Task<SupportEmailResult> SendAsync(string userEmail, string userName, string message, IEnumerable<string> attachmentPaths, bool includeLogs, IProgress<double> progress, CancellationToken cancellationToken)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(userEmail))
                {
                    return new SupportEmailResult(false, "User email is required");
                }

                if (string.IsNullOrWhiteSpace(message))
                {
                    return new SupportEmailResult(false, "Message is required");
                }

                // A null attachment list is treated as empty.
                var attachments = attachmentPaths?.ToList() ?? new List<string>();
                
                // Validate attachments
                var validationResult = ValidateAttachments(attachments);
                if (!validationResult.IsValid)
                {
                    return new SupportEmailResult(false, validationResult.ErrorMessage);
                }

                progress?.Report(0.1); // 10% - Attachments validated

                // Collect logs if requested
                string logArchivePath = await CollectLogsIfRequested(includeLogs, cancellationToken);
                // The inner try makes sure the temporary zip is deleted on every path out,
                // including early returns and exceptions.
                try
                {
                    progress?.Report(0.2); // 20% - Logs collected

                    // Prepare attachments
                    var attachmentData = new List<SupportAttachment>();
                    
                    // Calculate total steps: user attachments + logs (if included)
                    int totalSteps = attachments.Count + (logArchivePath != null && File.Exists(logArchivePath) ? 1 : 0);
                    int currentStep = 0;
                    
                    // Add user attachments
                    for (int index = 0; index < attachments.Count; index++)
                    {
                        var filePath = attachments[index];
                        // A file removed after validation is skipped without an error. The step
                        // counter then never reaches totalSteps, so progress jumps to 0.8.
                        if (File.Exists(filePath))
                        {
                            var fileName = Path.GetFileName(filePath);
                            var contentType = GetContentType(fileName);
                            var content = File.ReadAllBytes(filePath);
                            // Using the current Count keeps field numbers gapless even when a file
                            // is skipped.
                            attachmentData.Add(new SupportAttachment($"attachment_{attachmentData.Count}", fileName, contentType, content));
                            
                            currentStep++;
                            // Guards against division by zero. Because the count was already
                            // incremented, totalSteps is at least 1 here whenever the check runs.
                            if (totalSteps > 0)
                            {
                                progress?.Report(0.2 + (0.6 * currentStep / totalSteps));
                            }
                        }
                    }

                    // Add logs if available
                    if (logArchivePath != null && File.Exists(logArchivePath))
                    {
                        var logContent = File.ReadAllBytes(logArchivePath);
                        attachmentData.Add(new SupportAttachment($"attachment_{attachmentData.Count}", "logs.zip", "application/zip", logContent));
                        
                        currentStep++;
                        if (totalSteps > 0)
                        {
                            progress?.Report(0.2 + (0.6 * currentStep / totalSteps));
                        }
                    }

                    progress?.Report(0.8); // 80% - Attachments prepared

                    // Send email with retry logic
                    var result = await SendWithRetry(userEmail, userName, message, attachmentData, cancellationToken);

                    progress?.Report(1.0); // 100% - Complete

                    return result;
                }
                finally
                {
                    // Clean up temporary log archive
                    if (logArchivePath != null && File.Exists(logArchivePath))
                    {
                        // A failed delete is ignored so that cleanup can never replace the send
                        // result.
                        try { File.Delete(logArchivePath); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The caller's cancellation (SupportEmailControl's time-out) is passed on, not
                // reported as a failed send.
                throw;
            }
            catch (Exception ex)
            {
                return new SupportEmailResult(false, $"Failed to send email: {ex.Message}");
            }
        }

        /// <summary>
        /// Order sets priority: the environment override first, then the default service, then the
        /// API base URL with "/support/email". Blank entries and case-insensitive duplicates are
        /// dropped, and the first occurrence is kept.
        /// </summary>
        private List<string> BuildSupportEndpointCandidates()
        {
            var endpoints = new List<string>();

            var envUrl = Environment.GetEnvironmentVariable("LANRETIA_SUPPORT_EMAIL_URL");
            if (!string.IsNullOrWhiteSpace(envUrl))
            {
                endpoints.Add(envUrl.Trim());
            }

            endpoints.Add(DefaultSupportServiceUrl);

            if (!string.IsNullOrWhiteSpace(_apiClient.BaseUrl))
            {
                endpoints.Add(_apiClient.BaseUrl.TrimEnd('/') + "/support/email");
            }

            return endpoints
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private MultipartFormDataContent BuildSupportForm(string userEmail, string userName, string message, IReadOnlyList<SupportAttachment> attachments)
        {
            var formData = new MultipartFormDataContent();
            var envUserId = Environment.GetEnvironmentVariable("LANRETIA_USER_ID");
            var currentUser = AuthenticationService.GetCurrentUserCached();
            // The user id falls back from the signed-in user's id, to LANRETIA_USER_ID, to the
            // caller's email. The email prefers the signed-in user over the caller's value.
            var resolvedUserId = !string.IsNullOrWhiteSpace(currentUser?.Id)
                ? currentUser.Id
                : (string.IsNullOrWhiteSpace(envUserId) ? userEmail : envUserId);
            var resolvedUserEmail = !string.IsNullOrWhiteSpace(currentUser?.Email)
                ? currentUser.Email.Trim()
                : userEmail.Trim();
            var resolvedUserName = ResolveUserName(userName, currentUser);

            formData.Add(new StringContent("Plugin Support Request"), "subject");
            formData.Add(new StringContent(message ?? string.Empty), "message");
            formData.Add(new StringContent("medium"), "priority");
            formData.Add(new StringContent(resolvedUserEmail), "user_email");
            formData.Add(new StringContent(resolvedUserName), "user_name");
            formData.Add(new StringContent("RaldaRix"), "company_name");
            formData.Add(new StringContent(resolvedUserId), "user_id");
            formData.Add(new StringContent(DateTime.UtcNow.ToString("O")), "timestamp");
            formData.Add(new StringContent($"RaldaRix/{typeof(SupportEmailClient).Assembly.GetName().Version}"), "user_agent");
            formData.Add(new StringContent(resolvedUserEmail), "from_email");
            formData.Add(new StringContent(SupportRecipientEmail), "to_email");

            foreach (var attachment in attachments)
            {
                var content = new ByteArrayContent(attachment.Content);
                content.Headers.ContentType = new MediaTypeHeaderValue(attachment.ContentType);
                // The field names come from "attachment_N", numbered by list position, so each
                // file part gets its own field name.
                formData.Add(content, attachment.FieldName, attachment.FileName);
            }

            return formData;
        }

        /// <summary>
        /// Tries each endpoint in list order, up to maxRetries times per endpoint. Returns on the
        /// first 2xx response. Cancellation stops the whole run at once.
        /// </summary>
        private async Task<SupportEmailResult> SendWithRetry(string userEmail, string userName, string message, IReadOnlyList<SupportAttachment> attachments, CancellationToken cancellationToken, int maxRetries = 3)
        {
            Exception lastException = null;

            foreach (var endpoint in _supportEndpointCandidates)
            {
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    MultipartFormDataContent formData = null;
                    HttpRequestMessage request = null;
                    HttpResponseMessage response = null;

                    try
                    {
                        // The form is rebuilt for every attempt because the finally block disposes
                        // it, and content that has been sent cannot be posted again.
                        formData = BuildSupportForm(userEmail, userName, message, attachments);
                        request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                        {
                            Content = formData
                        };

                        if (!string.IsNullOrWhiteSpace(_apiClient.BearerToken))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiClient.BearerToken);
                        }

                        response = await _httpClient.SendAsync(request, cancellationToken);
                        var responseText = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            // Only an endpoint whose URL contains "send-support-email" reports the
                            // recipient address in the success text.
                            var usedReliableSupportService = endpoint.IndexOf("send-support-email", StringComparison.OrdinalIgnoreCase) >= 0;
                            var successMessage = usedReliableSupportService
                                ? $"Your support request has been sent successfully to {SupportRecipientEmail}."
                                : "Your support request has been sent.";
                            return new SupportEmailResult(true, successMessage);
                        }

                        string errorMessage;
                        try
                        {
                            // Error bodies are read as loose JSON. "detail" wins over "error". A
                            // body that is not JSON, or has neither field, falls back to the
                            // numeric status.
                            var errorResponse = JsonConvert.DeserializeObject<dynamic>(responseText);
                            var detail = errorResponse?.detail != null
                                ? errorResponse.detail.ToString()
                                : (errorResponse?.error != null ? errorResponse.error.ToString() : null);
                            errorMessage = string.IsNullOrWhiteSpace(detail)
                                ? $"Request failed with status {(int)response.StatusCode}"
                                : detail;
                        }
                        catch
                        {
                            errorMessage = $"Request failed with status {(int)response.StatusCode}";
                        }

                        // Compares by value with the last candidate. The list has already been
                        // de-duplicated case-insensitively, so only the final endpoint can match.
                        var isLastEndpoint = endpoint.Equals(_supportEndpointCandidates.Last(), StringComparison.OrdinalIgnoreCase);
                        var isNonRetryableStatus = response.StatusCode == System.Net.HttpStatusCode.BadRequest
                                                   || response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                                   || response.StatusCode == System.Net.HttpStatusCode.Forbidden
                                                   || response.StatusCode == System.Net.HttpStatusCode.NotFound
                                                   || (int)response.StatusCode == 422;

                        // 400, 401, 403, 404 and 422 skip the remaining attempts on this endpoint
                        // and move to the next one. On the last endpoint they end the call with
                        // the server's message.
                        if (isNonRetryableStatus && !isLastEndpoint)
                        {
                            // Try next endpoint unless this is the last one
                            break;
                        }

                        if (isNonRetryableStatus)
                        {
                            return new SupportEmailResult(false, errorMessage);
                        }

                        // Any other non-success status falls through without a delay and retries
                        // at once. This counts against maxRetries like an exception does.
                        lastException = new Exception(errorMessage);
                    }
                    catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        return new SupportEmailResult(false, "Operation was cancelled");
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;

                        // After the final failed attempt the loop moves on to the next endpoint
                        // rather than waiting again.
                        if (attempt == maxRetries)
                        {
                            // Try next endpoint if available
                            break;
                        }

                        // Wait before retry (exponential backoff)
                        await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);
                    }
                    finally
                    {
                        response?.Dispose();
                        request?.Dispose();
                        formData?.Dispose();
                    }
                }
            }

            // The reported count is maxRetries even when several endpoints were tried, or when an
            // endpoint was left early.
            var finalErrorMessage = lastException?.Message ?? "Unknown error";
            return new SupportEmailResult(false, $"Failed to send after {maxRetries} attempts: {finalErrorMessage}");
        }

        /// <summary>
        /// Returns the path of a temporary zip, or null when logs are not wanted, the folder is
        /// missing, no non-empty logs exist, or anything throws. The caller owns the file and must
        /// delete it.
        /// </summary>
        private Task<string> CollectLogsIfRequested(bool includeLogs, CancellationToken cancellationToken)
        {
            if (!includeLogs)
            {
                return Task.FromResult<string>(null);
            }

            try
            {
                // Telemetry writes its logs here.
                var baseLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanretia", "logs");

                if (!Directory.Exists(baseLogDir))
                {
                    return Task.FromResult<string>(null);
                }

                // Collect up to 10 non-empty log files
                var logFiles = Directory.GetFiles(baseLogDir, "*.log", SearchOption.TopDirectoryOnly)
                    .Where(f => new FileInfo(f).Length > 0)
                    .Take(10)
                    .ToList();

                if (!logFiles.Any())
                {
                    return Task.FromResult<string>(null);
                }

                var tempPath = Path.GetTempFileName();
                // ZipFile.Open in Create mode fails if the file already exists. Only the unique
                // temporary name is kept, and the empty placeholder is deleted first.
                File.Delete(tempPath); // Remove temp file, we want zip

                using (var archive = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                {
                    foreach (var logFile in logFiles)
                    {
                        var entryName = Path.GetFileName(logFile);
                        archive.CreateEntryFromFile(logFile, entryName);
                    }
                }

                return Task.FromResult(tempPath);
            }
            catch (Exception)
            {
                // Log collection failed, but doesn't fail the whole request
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Stops at the first failure and reports only that one. Allows at most 10 files, each up
        /// to 20 MB, and 50 MB in total. An empty list is valid.
        /// </summary>
        private ValidationResult ValidateAttachments(List<string> attachmentPaths)
        {
            const int maxFiles = 10;
            const long maxFileSize = 20 * 1024 * 1024; // 20MB
            const long maxTotalSize = 50 * 1024 * 1024; // 50MB
            var allowedExtensions = new[] { ".png", ".jpg", ".jpeg", ".pdf", ".dwg" };

            // The count is checked before any file is touched, so 11 paths fail even if some do
            // not exist.
            if (attachmentPaths.Count > maxFiles)
            {
                return new ValidationResult(false, $"Too many attachments. Maximum {maxFiles} files allowed.");
            }

            long totalSize = 0;

            foreach (var filePath in attachmentPaths)
            {
                if (!File.Exists(filePath))
                {
                    return new ValidationResult(false, $"File not found: {Path.GetFileName(filePath)}");
                }

                // Extensions are compared in lowercase, so "A.PNG" passes. A path without an
                // extension yields "" and is rejected.
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                if (!allowedExtensions.Contains(extension))
                {
                    return new ValidationResult(false, $"Unsupported file type: {extension}. Allowed: PNG, JPG, PDF, DWG");
                }

                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length > maxFileSize)
                {
                    // Integer division rounds down, so a file of 20.5 MB reports "20 MB" even
                    // though it is over the limit.
                    return new ValidationResult(false, $"File too large: {Path.GetFileName(filePath)} ({fileInfo.Length / 1048576} MB). Maximum 20 MB per file.");
                }

                totalSize += fileInfo.Length;
            }

            if (totalSize > maxTotalSize)
            {
                return new ValidationResult(false, $"Total attachment size too large ({totalSize / 1048576} MB). Maximum 50 MB total.");
            }

            return new ValidationResult(true, string.Empty);
        }

        private string GetContentType(string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Any extension outside the allowed list gets application/octet-stream.
            return extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".pdf" => "application/pdf",
                ".dwg" => "application/dwg",
                _ => "application/octet-stream"
            };
        }

        private sealed class SupportAttachment
        {
            public string FieldName { get; }
            public string FileName { get; }
            public string ContentType { get; }
            public byte[] Content { get; }

            public SupportAttachment(string fieldName, string fileName, string contentType, byte[] content)
            {
                FieldName = fieldName;
                FileName = fileName;
                ContentType = contentType;
                Content = content;
            }
        }

        /// <summary>
        /// Prefers the signed-in user's first and last name. A missing part is dropped, so "Ann"
        /// plus an empty last name gives "Ann". Otherwise it uses the caller's name, then a fixed
        /// default.
        /// </summary>
        private static string ResolveUserName(string userName, AuthenticationService.UserData currentUser)
        {
            var first = (currentUser?.FirstName ?? string.Empty).Trim();
            var last = (currentUser?.LastName ?? string.Empty).Trim();
            var fullName = (first + " " + last).Trim();

            if (!string.IsNullOrWhiteSpace(fullName))
            {
                return fullName;
            }

            if (!string.IsNullOrWhiteSpace(userName))
            {
                return userName.Trim();
            }

            return "Lanretia User";
        }

        /// <summary>
        /// This releases the shared HttpClient. The client must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    public class SupportEmailResult
    {
        public bool Success { get; }
        public string Error { get; }

        public SupportEmailResult(bool success, string error)
        {
            Success = success;
            Error = error;
        }
    }

    public class ValidationResult
    {
        public bool IsValid { get; }
        public string ErrorMessage { get; }

        public ValidationResult(bool isValid, string errorMessage)
        {
            IsValid = isValid;
            ErrorMessage = errorMessage;
        }
    }

    public class FilePicker
    {
        private static readonly string[] AllowedExtensions = new[] { ".png", ".jpg", ".jpeg", ".pdf", ".dwg" };

        public string[] SelectMultipleFiles()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select files to attach",
                Filter = "Supported files|*.png;*.jpg;*.jpeg;*.pdf;*.dwg|PNG Images|*.png|JPEG Images|*.jpg;*.jpeg|PDF Files|*.pdf|DWG Files|*.dwg|All files|*.*",
                Multiselect = true,
                CheckFileExists = true
            };

            // A cancelled dialog gives an empty array, never null.
            return dialog.ShowDialog() == true ? dialog.FileNames : Array.Empty<string>();
        }

        public string SelectSingleFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a file to attach",
                Filter = "Supported files|*.png;*.jpg;*.jpeg;*.pdf;*.dwg|PNG Images|*.png|JPEG Images|*.jpg;*.jpeg|PDF Files|*.pdf|DWG Files|*.dwg|All files|*.*",
                Multiselect = false,
                CheckFileExists = true
            };

            // A cancelled dialog gives an empty string, never null.
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }

        /// <summary>
        /// Uses the same extension list and 20 MB cap as ValidateAttachments, but unlike that
        /// method it also rejects empty files.
        /// </summary>
        public ValidationResult ValidateFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return new ValidationResult(false, "File path is empty");
            }

            if (!File.Exists(filePath))
            {
                return new ValidationResult(false, "File does not exist");
            }

            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (!AllowedExtensions.Contains(extension))
            {
                return new ValidationResult(false, $"Unsupported file type: {extension}. Allowed: {string.Join(", ", AllowedExtensions)}");
            }

            var fileInfo = new FileInfo(filePath);
            // 20971520 is 20 × 1024 × 1024, matching the per-file limit used when sending.
            const long maxSize = 20971520; // 20MB
            if (fileInfo.Length > maxSize)
            {
                return new ValidationResult(false, $"File too large: {FormatFileSize(fileInfo.Length)}. Maximum {FormatFileSize(maxSize)} allowed.");
            }

            if (fileInfo.Length == 0)
            {
                return new ValidationResult(false, "File is empty");
            }

            return new ValidationResult(true, string.Empty);
        }

        public string GetMimeType(string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".pdf" => "application/pdf",
                ".dwg" => "application/dwg",
                _ => "application/octet-stream"
            };
        }

        public long GetFileSize(string filePath)
        {
            return File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
        }

        public string FormatFileSize(long bytes)
        {
            // Units step by 1024. For example, 1536 bytes shows as "1.5 KB" and 1048576 bytes as
            // "1.0 MB".
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            else
                return $"{bytes / (1024.0 * 1024):F1} MB";
        }

        public string GetSecureFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "file";
            }

            // Removes any directory part before replacing the remaining invalid characters with
            // '_'. A name that ends up blank becomes "file".
            var safeName = Path.GetFileName(fileName);
            var invalidChars = Path.GetInvalidFileNameChars();

            foreach (var invalidChar in invalidChars)
            {
                safeName = safeName.Replace(invalidChar, '_');
            }

            if (string.IsNullOrWhiteSpace(safeName))
            {
                safeName = "file";
            }

            return safeName;
        }

        public bool IsAllowedExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // A name without an extension, or with one outside the list, returns false. The
            // comparison ignores case.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return AllowedExtensions.Contains(extension);
        }
    }
}
