/*
 * Uploads incremental library metadata to the server. Upload first regenerates the export and
 * checks the local and server switches. It then compares the export line by line with a
 * per-media-client state file holding what the server last accepted. The differences become a
 * delta file of ADD and REMOVE lines, which is zipped and posted. The state file is updated only
 * after a successful response, so a failed upload leaves it unchanged and the same delta is built
 * next time.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;


namespace MyMediaEchoService
{
	public class MetadataUploadClient
	{
		/// <summary>
		/// One HttpClient per instance, reused across uploads; its Authorization header is
		/// refreshed before each post.
		/// </summary>
		private HttpClient client;

		public MetadataUploadClient()
		{
			bool bypassProxy = DynamicConfigurationManager.DynamicConfiguration.BypassProxy;
			HttpClientHandler httpClientHandler = null;
			if (bypassProxy)
			{
				// An empty WebProxy has no address, so requests on this handler go directly
				// instead of through the system proxy.
				httpClientHandler = new HttpClientHandler { Proxy = new System.Net.WebProxy() };
			}
			client = bypassProxy ? new HttpClient(httpClientHandler) : new HttpClient();
			// The MYMEDIAUPLOADURL environment variable overrides the default base address;
			// relative request paths are resolved against it.
			client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("MYMEDIAUPLOADURL") ?? "https://www.service.example/");

			client.DefaultRequestHeaders.Accept.Clear();
			client.Timeout = new TimeSpan(0, 5, 0); // 5 minutes
		}

		/// <summary>
		/// Diffs the fresh export against the media client's ".processed" file and uploads only the ADD and REMOVE
		/// lines. The lock serializes uploads on this instance because they share the delta, zip
		/// and state files.
		/// </summary>
		public void Upload()
		{
			lock (this)
			{
				try
				{
					MetadataExporter.Export();

					// A SendMetadata of 0 turns uploads off locally, though the export above has
					// already been written.
					if (DynamicConfigurationManager.DynamicConfiguration.SendMetadata == 0) return;
					// Only bit 0 of AllowMetadataPush is tested: 1 or 3 permit the push, 0 or 2
					// refuse it.
					if ((ServerConfigurationManager.ServerConfiguration.AllowMetadataPush & 1) != 1)
					{
						Logger.Log("Metadata upload prohibited by server.");
						return;
					}

					var filename = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.MetadataDumpFilename);
					// The state file name includes the media client GUID, so each client keeps its
					// own record of what it has sent.
					var laststate = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.MetadataDumpFilename + "." + MediaClientController.GetGuid() + ".processed");
					var deltastate = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.MetadataDumpFilename + ".delta");

					if (!File.Exists(filename))
					{
						Logger.Log("Metadump filename does not exist");
						// Caught by the catch below, which logs it; the method returns without
						// uploading.
						throw new FileNotFoundException();
					}

					Logger.Log("Creating delta file...");

					var liblist = new List<string>();
					using (var exportReader = new StreamReader(filename))
					{
						while (!exportReader.EndOfStream)
						{
							liblist.Add(exportReader.ReadLine());
						}
					}

					var oldlist = new List<string>();
					// With no state file the old list stays empty and every export line becomes an
					// ADD, i.e. a full upload.
					if (File.Exists(laststate))
					{

						using (var sr = new StreamReader(laststate))
						{
							while (!sr.EndOfStream)
							{
								oldlist.Add(sr.ReadLine());
							}
						}
					}

					var additions = new List<string>();
					var removals = new List<string>();

					using (var sw = new StreamWriter(deltastate))
					{
						sw.WriteLine("#Version=1");
						sw.WriteLine("#MediaClient=" + MediaClientController.GetGuid());

						// Get the delta

						foreach (var track in liblist)
						{
							// Lines are compared whole with List.Contains, so order does not
							// matter; e.g. old {A,B} and new {B,C} yield ADD|C and REMOVE|A. Each
							// Contains scans a whole list, so cost grows with the product of both
							// sizes.
							if (!oldlist.Contains(track))
							{
								sw.WriteLine("ADD|" + track);
								additions.Add(track);
							}
						}

						foreach (var track in oldlist)
						{
							if (!liblist.Contains(track))
							{
								sw.WriteLine("REMOVE|" + track);
								removals.Add(track);
							}
						}
					}

					Logger.Log("Delta created (" + deltastate + "): Adds: " + additions.Count + ", Removes: " + removals.Count);

					// With no changes nothing is zipped or posted, and the delta file just written
					// holds only its two header lines.
					if (additions.Count > 0 || removals.Count > 0)
					{
						// There have been changes - upload the changes

						Logger.Log("IN - Zipping export...");

						FileInfo fi = new FileInfo(deltastate);
						string fnOut = deltastate + ".zip";

						ZipOutputStream zipoutputstream = new ZipOutputStream(File.Create(fnOut));
						zipoutputstream.SetLevel(9); // setting the level to max


						// The server receives the delta inside a single entry named metadata.dat,
						// whatever the local file is called.
						ZipEntry zipentryfile = new ZipEntry("metadata.dat");
						zipentryfile.Size = fi.Length;
						zipentryfile.DateTime = fi.LastWriteTime;
						zipoutputstream.PutNextEntry(zipentryfile);

						byte[] byteBuffer = new byte[4096];
						using (FileStream fsInput = File.OpenRead(deltastate))
						{
							StreamUtils.Copy(fsInput, zipoutputstream, byteBuffer);
						}
						zipoutputstream.CloseEntry();
						// Makes Close also close the underlying FileStream, so the zip can be
						// reopened for reading below.
						zipoutputstream.IsStreamOwner = true;
						zipoutputstream.Close();

						Logger.Log("OUT - DONE");

						Logger.Log("Uploading delta metadata bundle to server...");
						using (var zippedrequest = File.OpenRead(fnOut))
						{
							var streamContent = new StreamContent(zippedrequest);
							var uri = string.Format("api/mediaclients/{0}/metadata",
								MediaClientController.GetGuid());

							// Make sure that the client token stays up to date
							client.DefaultRequestHeaders.Authorization = HttpClientFactory.GetMyMediaClient().DefaultRequestHeaders.Authorization;


							// Blocks on the async post; a non-success status throws into the catch
							// below, which skips the state commit.
							HttpResponseMessage response = client.PostAsync(uri, streamContent).Result;
							if (!response.IsSuccessStatusCode) throw new Exception("Error uploading file " + response.StatusCode);

							Logger.Log("Metadata sent successfully - committing local changes.");

							if (File.Exists(laststate))
							{
								// The previous state is renamed to .old and copied back minus the
								// removed lines, then the additions are appended, so the new state
								// is the old one plus ADDs minus REMOVEs.
								File.Move(laststate, laststate + ".old");

								using (var sr = new StreamReader(laststate + ".old"))
								{
									using (var sw = new StreamWriter(laststate, false))
									{
										while (!sr.EndOfStream)
										{
											var track = sr.ReadLine();
											if (!removals.Contains(track))
												sw.WriteLine(track);
										}
									}
								}
							}

							// Appending creates the state file when none existed, so the first
							// successful upload becomes its initial content.
							using (var sw = new StreamWriter(laststate, true))
							{
								foreach (var track in additions)
								{
									sw.WriteLine(track);
								}
							}


							// The backup is deleted only after the rewritten state is complete.
							if (File.Exists(laststate + ".old"))
								File.Delete(laststate + ".old");
						}


					}
					else
					{
						Logger.Log("No metadata changes detected.");

					}
				}

				catch (Exception e)
				{
					// Any exception in the try, including one rethrown by Export, is logged here
					// and not passed to the caller.
					Logger.Log("Error sending metadata - Error2 - " + e.ToString());
				}
				finally
				{
					Logger.Log("OUT");
				}
			}
		}
	}
}
