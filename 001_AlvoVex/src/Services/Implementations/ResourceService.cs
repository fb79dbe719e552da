/*
 * Reads HTML-related embedded resources from the assembly and saves downloaded book content to
 * local app storage. Stream, string and byte loaders share one path-to-resource-name mapping. The
 * save methods write the stream into a folder named after the book's PlatformOwnedBookId and
 * always dispose the incoming stream, so callers must not use it afterwards.
 */
using AlvoVex.Helpers;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace AlvoVex.Services.Implementations
{
	public class ResourceService : IResourceService
	{
		public Stream LoadResourceStream(string resourceName)
		{
			var assembly = typeof(AlvoVex.Controls.EReaderView).GetTypeInfo().Assembly;
			// Maps a path to an embedded resource name, e.g. "/js/reader.js" becomes
			// "AlvoVex.Resources.html.js.reader.js". The result is null when no resource has that
			// name.
			var fixedResourceName = $"AlvoVex.Resources.html.{resourceName.TrimStart('/').Replace("/", ".")}";
			
			return assembly.GetManifestResourceStream(fixedResourceName);
		}
		
		public string LoadResourceString(string resourceName)
		{
			// The stream is disposed after conversion; when the resource is missing, it is null.
			using (var stream = LoadResourceStream(resourceName))
			{
				return StreamHelper.ConvertStreamToString(stream);
			}
		}
		
		public byte[] LoadResourceBytes(string resourceName)
		{
			using (var stream = LoadResourceStream(resourceName))
			{
				return StreamHelper.ConvertStreamToBytes(stream);
			}
		}

		public void SaveOfflineContent(OfflineContent offlineContent, Stream contentStream)
		{
			try
			{
				var currentDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				// Each book gets its own folder, so files with the same name from different books
				// do not overwrite each other.
				var currentPath = Path.Combine(currentDir, offlineContent.PlatformOwnedBookId.ToString());

				// CreateDirectory does nothing if the folder already exists, so repeat saves are
				// fine.
				Directory.CreateDirectory(currentPath);

				var newFilePath = Path.Combine(currentPath, offlineContent.FileName);
	
				// Create truncates an existing file, so no stale bytes follow the new content; the
				// output is disposed on every path.
				using var outputStream = File.Create(newFilePath);
				
				// Rewinds in case the stream was already read, for example while downloading; the
				// stream must therefore support seeking.
				contentStream.Seek(0, SeekOrigin.Begin);
				
				contentStream.CopyTo(outputStream);
			}
			finally
			{
				contentStream.Dispose();
			}
		}

		/// <summary>
		/// Same as SaveOfflineContent, but the copy and both disposals are awaited.
		/// </summary>
		public async Task SaveOfflineContentAsync(OfflineContent offlineContent, Stream contentStream)
		{
			try
			{
				var currentDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				var currentPath = Path.Combine(currentDir, offlineContent.PlatformOwnedBookId.ToString());

				Directory.CreateDirectory(currentPath);

				var newFilePath = Path.Combine(currentPath, offlineContent.FileName);
	
				await using var outputStream = File.Create(newFilePath);

				contentStream.Seek(0, SeekOrigin.Begin);

				await contentStream.CopyToAsync(outputStream);
			}
			finally
			{
				await contentStream.DisposeAsync();
			}
		}
	}
}
