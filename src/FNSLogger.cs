/*
 * Appends timestamped lines to a plug-in log file under App_Data/Logs in the content root, and can
 * read that file back as bytes or delete it. A single static semaphore serializes writing, reading
 * and deleting across all instances, so these operations never overlap within the process.
 */
using Microsoft.AspNetCore.Hosting;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// The plug-in's debug log file.
    /// </summary>
    public class FNSLogger
    {
        private static readonly SemaphoreSlim _lock = new(1, 1);
        private readonly string _path;

        public FNSLogger(IWebHostEnvironment environment)
        {
            _path = Path.Combine(environment.ContentRootPath, "App_Data", "Logs", PluginLog.SystemName + ".log");
        }

        public string GetLogFilePath()
        {
            return _path;
        }

        public async Task LogMessageAsync(string message)
        {
            await _lock.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // The folder is created on every write, so logging resumes after a clear. Each
                // line starts with a UTC timestamp to the millisecond.
                await File.AppendAllTextAsync(_path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Returns null when nothing has been logged yet or the file was cleared.
                return File.Exists(_path) ? await File.ReadAllBytesAsync(_path) : null;
            }
            finally
            {
                _lock.Release();
            }
        }

        public void ClearLogFile()
        {
            // Waits synchronously, blocking the thread while a write or read holds the lock.
            _lock.Wait();
            try
            {
                if (File.Exists(_path))
                    File.Delete(_path);
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
