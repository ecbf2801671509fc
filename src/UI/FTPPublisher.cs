/*
 * Mirrors a local publish folder onto an FTP server by replaying a JSON manifest of clean, write
 * and delete operations. The static entry point builds a publisher from a string array, runs the
 * manifest, then clears ProjectContext.UIBusyStatic. That same flag is polled throughout, so
 * setting it false elsewhere cancels work between requests. Every request goes through GetRequest
 * and GetUrl, which share the root URL, credentials and SSL flag set in the constructor.
 * TaskCompleted turns counted work into ProjectContext.UIProgressStatic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace VelsaLia.UI {
	public class FTPPublisher {
		private string _rootUrl;
		private NetworkCredential _credentials;
		private bool _useSsl;
		private int _tasksCompleted;
		/// <summary>
		/// Starts at 1 so the progress ratio is defined before the manifest's size replaces it.
		/// </summary>
		private int _tasksTotal = 1;

		public FTPPublisher(string url, string username, string password) {
			_rootUrl = url.TrimEnd(new char[] { '/', '\\' });
			if (_rootUrl.StartsWith("ftps")) {
				_useSsl = true;
				_rootUrl = "ftp" + _rootUrl.Substring(4);
			}
			_credentials = new NetworkCredential(username, password);
		}

		public static void PerformOperations(
				object arg) {
			// The argument must be a string array holding, in order, the URL, user name, password,
			// manifest JSON and local folder path.
			string[] parts = (string[])arg;
			FTPPublisher publisher = new FTPPublisher(parts[0], parts[1], parts[2]);
			JObject manifest = JObject.Parse(parts[3]);
			publisher.PerformOperations(parts[4], manifest);
			// Runs even after a cancelled or failed publish, marking the UI idle again.
			ProjectContext.UIBusyStatic = false;
		}

		public void PerformOperations(string folderPath, JObject manifest) {
			if (!Directory.Exists(folderPath)) {
				System.Diagnostics.Trace.WriteLine("Publish directory \"" + folderPath + "\" does not exist.");
				return;
			}
			var operations = manifest.Value<JArray>("operations");
			// The manifest's size is the denominator for progress. Each operation adds 1, and a
			// written file adds its own size in total, so a file of size 5 advances the count by
			// 5.
			_tasksTotal = Convert.ToInt32(manifest["size"]);
            foreach (var operation in operations.Values<JObject>())
            {
                // Checked before each operation so a cancel stops the loop without a final
                // progress update.
                if (!ProjectContext.UIBusyStatic)
                {
                    return;
                }
                var type = (string)operation["type"];
				var op = (string)operation["op"];
				var path = (string)operation["path"];
				if (op == "clean") {
					// A clean ignores the operation's path and empties the whole remote root.
					EmptyDirectory(string.Empty);
				} else if (op == "write") {
					if (type == "directory") {
						CreateDirectory(path);
					} else if (type == "file") {
						string filePath = Path.Combine(folderPath, path);
						// A file that fails all its attempts stops the publish short of full progress.
						if (!UploadFile(filePath, path)) {
							return;
						}
						// Adds size minus one because the TaskCompleted(1) after this branch
						// supplies the last unit.
						TaskCompleted(Convert.ToInt32(operation["size"]) - 1);
					}
				} else if (op == "delete") {
					if (type == "directory") {
						DeleteDirectory(path);
					} else if (type == "file") {
						DeleteFile(path);
					}
				}
				TaskCompleted(1);
			}
			// One extra unit after the loop, so the ratio only reaches 1 when the manifest size
			// counts this unit too.
			TaskCompleted(1);
		}

		public FtpWebRequest GetRequest(string fileUrl, string method) {
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(GetUrl(fileUrl));
			request.Credentials = _credentials;
			request.Method = method;
			if (_useSsl) {
				request.EnableSsl = true;
			}
			return request;
		}

		public bool UploadFile(string filePath, string fileUrl) {
			// Up to three attempts; the first success returns true, otherwise false after the
			// third.
			for (int i = 0; i < 3; i++) {
				System.Diagnostics.Trace.WriteLine("Uploading " + fileUrl);
				if (TryUploadFile(filePath, fileUrl)) {
					return true;
				}
			}
			return false;
		}

		private bool TryUploadFile(string filePath, string fileUrl) {
			try {
				FtpWebRequest request = GetRequest(fileUrl, WebRequestMethods.Ftp.UploadFile);
				// The whole file is read into memory to set ContentLength before the request
				// stream opens.
				byte[] fileContent = File.ReadAllBytes(filePath);
				request.ContentLength = fileContent.Length;
				using (Stream requestStream = request.GetRequestStream()) {
					requestStream.Write(fileContent, 0, fileContent.Length);
				}
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) {
					// Only a 226 ClosingData reply counts as a completed transfer; any other
					// status or exception yields false and lets UploadFile retry.
					return response.StatusCode == FtpStatusCode.ClosingData;
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("FTPPublisher.UploadFile File: \"" + fileUrl + "\" Error: " + ex.Message);
			}
			return false;
		}

		public string DownloadFile(string url) {
			try {
				FtpWebRequest request = GetRequest(url, WebRequestMethods.Ftp.DownloadFile);
				using (Stream responseStream = ((FtpWebResponse)request.GetResponse()).GetResponseStream()) {
					using (StreamReader reader = new StreamReader(responseStream)) {
						return reader.ReadToEnd();
					}
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("FTPPublisher.DownloadFile File: \"" + url + "\" Error: " + ex.Message);
			}
			// Any failure returns an empty string, which callers cannot tell apart from an empty
			// remote file.
			return "";
		}

		public bool CreateDirectory(string path) {
			try {
				FtpWebRequest request = GetRequest(path, WebRequestMethods.Ftp.MakeDirectory);
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) {
					// Success means a 257 PathnameCreated reply; anything else or an exception
					// gives false.
					return response.StatusCode == FtpStatusCode.PathnameCreated;
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("FTPPublisher.CreateDirectory Path: \"" + path + "\" Error: " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Recursively deletes everything under path but not path itself. A failed listing returns
		/// true since nothing was seen to delete, and a cancel returns false at once. Otherwise one
		/// failed item makes the result false while the rest are still tried.
		/// </summary>
		public bool EmptyDirectory(string path) {
			bool ret = true;
			string[] names = EnumerateDirectory(path);
			if (names != null) {
				foreach (string item in names) {
					if (!ProjectContext.UIBusyStatic) {
						return false;
					}
					// Trims a stray carriage return left on a listing entry.
					string name = item.Trim('\r');
					string subpath = Path.Combine(path, name);
					bool success = false;
					// Names with a dot are taken to be files and all others directories, which are
					// emptied first and removed only if that succeeded.
					if (name.Contains(".")) {
						success = DeleteFile(subpath);
					} else if (EmptyDirectory(subpath)) {
						success = DeleteDirectory(subpath);
					}
					if (!success) {
						ret = false;
					}
				}
			}
			return ret;
		}

		public bool DeleteDirectory(string path) {
			try {
				System.Diagnostics.Trace.WriteLine("Deleting directory \"" + path + "\".");
				FtpWebRequest request = GetRequest(path, WebRequestMethods.Ftp.RemoveDirectory);
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) {
					return response.StatusCode == FtpStatusCode.FileActionOK;
				}
			} catch (WebException ex) {
				// Server refusals log only the FTP status text, without the path.
				System.Diagnostics.Trace.WriteLine((ex.Response as FtpWebResponse)?.StatusDescription);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("FTPPublisher.DeleteDirectory Path: \"" + path + "\" Error: " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Depth-first walk returning each entry as path/name, a directory before its contents.
		/// Dot-less names are recursed into, using the same dot rule as EmptyDirectory. A failed or
		/// cancelled listing contributes nothing.
		/// </summary>
		public List<string> EnumerateDirectories(string path) {
			List<string> paths = new List<string>();
			var names = EnumerateDirectory(path);
			if (names == null) {
				return paths;
			}
			foreach (string name in names) {
				var newPath = path + "/" + name;
				paths.Add(newPath);
				if (!newPath.Contains('.')) {
					paths.AddRange(EnumerateDirectories(newPath));
				}
			}
			return paths;
		}

		/// <summary>
		/// Returns bare names from an FTP name list split on CRLF with blank lines dropped. It
		/// returns null when cancelled, when there is no response stream, or on any error.
		/// </summary>
		public string[] EnumerateDirectory(string path) {
			try {
				if (!ProjectContext.UIBusyStatic) {
					return null;
				}
				FtpWebRequest request = GetRequest(path, WebRequestMethods.Ftp.ListDirectory);
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) {
					using (Stream responseStream = response.GetResponseStream()) {
						if (responseStream == null) {
							return null;
						}
						using (StreamReader reader = new StreamReader(responseStream)) {
							return reader.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("FTPPublisher.EnumerateDirectory \"" + path + "\" Error: " + ex.Message);
			}
			return null;
		}

		public bool DeleteFile(string path) {
			try {
				// Checked before sending so a cancel skips the delete and reports false.
				if (!ProjectContext.UIBusyStatic) {
					return false;
				}
				System.Diagnostics.Trace.WriteLine("Deleting file \"" + path + "\".");
				FtpWebRequest request = GetRequest(path, WebRequestMethods.Ftp.DeleteFile);
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) {
					return response.StatusCode == FtpStatusCode.FileActionOK;
				}
			} catch (WebException ex) {
				System.Diagnostics.Trace.WriteLine((ex.Response as FtpWebResponse)?.StatusDescription);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("FTPPublisher.DeleteFile File: \"" + path + "\" Error: " + ex.Message);
			}
			return false;
		}

		private string GetUrl(string relativeUrl) {
			return _rootUrl + "/" + relativeUrl.Replace('\\', '/').Trim('/');
		}

		private void TaskCompleted(int amount) {
			_tasksCompleted += amount;
			// Progress is the completed count over the manifest size, e.g. 3 of 12 gives 0.25.
			ProjectContext.UIProgressStatic = (float)_tasksCompleted / _tasksTotal;
		}
	}
}
