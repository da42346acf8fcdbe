/*
 * Uploads order files from the plugin's watch directory to the configured endpoint. The
 * constructor creates the directory, attaches a watcher that only logs new order files, and starts
 * a background thread running Pool. Pool scans the directory every 250 ms and posts each file's
 * bytes to the receipts path. _poolData records when each file was last sent, so a file still
 * present is resent about once a minute. FreeFile removes a file after an OK response when the
 * flush setting is on, and Dispose stops the loop and deletes every file in the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvotorIikoPlugin.Properties;
using Resto.Front.Api;

namespace EvotorIikoPlugin.Common
{
    public class OrderWebClient : IDisposable
    {
        private readonly ILog _logger = PluginContext.Log;
        private readonly string _path;
        /// <summary>
        /// Maps each file name to the time of its last send attempt; it is read and changed only on
        /// the pool thread, since ExecuteHttpRequest and FreeFile run there.
        /// </summary>
        private readonly IDictionary<string, DateTime> _poolData;
        private int _poolErrors;
        private bool _active;

        public OrderWebClient()
        {
            _path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), Settings.Default.WatchDir);
            #region FILE WORKER

            try
            {
                // check existing directory
                if (!Directory.Exists(_path))
                {
                    Directory.CreateDirectory(_path);
                }

                _logger.Info("Begin init File Watcher");

                var watcher = new FileSystemWatcher(_path)
                {
                    Filter = @"order_*.json"
                };

                watcher.Created += OnFileCreated;
                watcher.EnableRaisingEvents = true;

                _logger.InfoFormat(@"File Watcher inited on folder {0}", watcher.Path);
                // Both _active and _poolData must be set before the thread starts: Pool exits at
                // once on false and reads the dictionary for its first file.
                _active = true;
                _poolData = new Dictionary<string, DateTime>();
                new Thread(Pool).Start();
            }
            catch (ThreadStartException ex) { _logger.Error("can1t start thread", ex); }
            catch (Exception e) { _logger.Error("Can`t init File Watcher", e); }

            #endregion
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            _logger.InfoFormat("Recieved file {0}", e.Name);
        }

        private void Pool()
        {
            _logger.InfoFormat("Pool started. Thread id = {0}",
                Thread.GetDomainID());

            if (_poolErrors >= 3)
            {
                _logger.Error("Pool terminated due many errors");
                return;
            }

            while (_active)
            {
                try
                {
                    // Enumerates every file in the directory, not only those matching the
                    // watcher's filter.
                    Directory.EnumerateFiles(_path).ToList().ForEach(file =>
                    {
                        var filename = Path.GetFileName(file);

                        if (!string.IsNullOrWhiteSpace(filename) && !_poolData.ContainsKey(filename))
                        {
                            _logger.InfoFormat("Adding to pool: {0}", filename);
                            _poolData.Add(filename, DateTime.Now);
                            ExecuteHttpRequest("receipts", File.ReadAllBytes(file), filename);
                        }

                        else if (DateTime.Now.Subtract(_poolData[filename]).TotalMinutes > 1.0)
                        {
                            _logger.InfoFormat("Attempt to send file: {0}", filename);
                            _poolData[filename] = DateTime.Now;

                            ExecuteHttpRequest("receipts", File.ReadAllBytes(file), filename);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The error is counted and the loop keeps polling after the 250 ms pause.
                    _poolErrors++;

                    _logger.Error("Pool error", ex);
                }

                Thread.Sleep(250);
            }
            _logger.InfoFormat("Pool terminated. Thread id = {0}",
                Thread.GetDomainID());
        }

        private void FreeFile(string filename)
        {
            try
            {
                // With the flush setting off, the file and its entry both stay, so the same file
                // is posted again every minute.
                if(Settings.Default.FlushQeueImmediately){
                    File.Delete(Path.Combine(_path, filename));
                    _poolData.Remove(filename);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while free file", e);
            }
        }

        public void Dispose()
        {
            // pool enabled
            _active = false;
            // Files that the endpoint has not yet accepted are deleted here and will not be sent
            // later.
            Directory.EnumerateFiles(_path).ToList().ForEach(x =>
            {
                _logger.InfoFormat("Watcher disposed. Remove file {0}", x);
                File.Delete(x);
            });
        }

        private void ExecuteHttpRequest(string localPath, byte[] data, string filename, string method = @"POST")
        {
            try
            {
                _logger.InfoFormat("Endpoint is {0}", Settings.Default.Endpoint.TrimEnd('/') + "/" + localPath);
                var uri = new Uri(Settings.Default.Endpoint.TrimEnd('/') + "/" + localPath);
                var path = new Uri(localPath, UriKind.Relative);
                // Resolving the relative path against the base replaces the base's last segment,
                // so a base ending in /receipts combined with receipts still ends in a single
                // /receipts.
                var request = (HttpWebRequest)WebRequest.Create(new Uri(uri, path));
                PluginContext.Log.Info("EvotorIikoPlugin create bills");
                request.AutomaticDecompression = DecompressionMethods.GZip |
                                                 DecompressionMethods.Deflate;
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
                request.Accept = @"application/json";
                request.ContentType = @"application/json";
                request.Method = method;
                // The licence key travels in this header as well as inside the JSON body that
                // ToJson fills.
                request.Headers.Add("x-licence", Settings.Default.LicenseKey);
                _logger.InfoFormat("Request to {0}", request.RequestUri.ToString());
                // send as binary
                Stream requestStream = request.GetRequestStream();
                foreach (var chunk in data)
                {
                    requestStream.WriteByte(chunk);
                }
                requestStream.Close();
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.BadRequest:
                            _logger.Warn("Bad request");
                            break;
                        case HttpStatusCode.Forbidden:
                            _logger.Warn("Forbidden. Check licence and endpoints");
                            break;
                        case HttpStatusCode.NotFound: _logger.Warn("Resource not found");
                            break;
                        case HttpStatusCode.OK:
                            _logger.Info("Data sended");
                            // Only an OK response frees the file; any other status or a caught
                            // exception leaves it for the minute-based resend.
                            FreeFile(filename);
                            _logger.InfoFormat("Handle removed {0}", filename);
                            break;
                        default:
                            _logger.InfoFormat("Unhandled response: code {0} request: {1}",
                                response.StatusCode, uri);
                            break;
                    }
                }
            }
            catch (WebException e)
            {
                _logger.Error("Error while executing request", e);
            }
            catch (Exception e)
            {
                _logger.Error("Error while executing request", e);
            }
            finally
            {
                // Every request, whether it succeeds or not, is followed by a one-second pause,
                // which also slows the scan loop.
                Thread.Sleep(1000);
            }
        }
    }
}
