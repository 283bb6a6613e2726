/*
 * Keeps classifier codes and extra lines in files under the user's application data folder, and
 * sends room mappings to the server from background tasks. RunInBackground rewrites the code file
 * only when the server reports a different version. SaveMappings merges new mappings with those
 * left on disk by earlier failed sends before trying again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ApartmentValidation;

/// <summary>
/// Локальный кэш кодов классификатора и очередь сопоставлений, ещё не отправленных на сервер.
/// </summary>
internal static class RoomCacheStore
{
	private static readonly object SyncRoot = new object();

	private static string CacheDirectory =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Localization.Messages.aw());

	private static string CodesPath => Path.Combine(CacheDirectory, Localization.Messages.acx());

	private static string ExtrasPath => Path.Combine(CacheDirectory, Localization.Messages.acY());

	private static string PendingPath => Path.Combine(CacheDirectory, Localization.Messages.acy());

	/// <summary>
	/// Reads the code file and the extras file. An optional first line carrying the version prefix
	/// supplies the version, and blank lines and comment-prefixed lines are dropped. Any read error
	/// is logged and yields an empty list.
	/// </summary>
	public static List<string> ReadCachedCodes(out List<string> extras, out string version)
	{
		version = Localization.Messages.e();
		extras = new List<string>();
		try
		{
			if (File.Exists(ExtrasPath))
				extras = File.ReadAllLines(ExtrasPath, Encoding.UTF8).Where(line => line.Length > 0).ToList();

			if (!File.Exists(CodesPath))
				return new List<string>();

			List<string> lines = File.ReadAllLines(CodesPath, Encoding.UTF8).ToList();
			if (lines.Count > 0 && lines[0].StartsWith(Localization.Messages.acZ(), StringComparison.Ordinal))
			{
				// The version is the text after the first nine characters of the header line.
				version = lines[0].Substring(9).Trim();
				lines.RemoveAt(0);
			}
			return lines
				.Where(line => line.Length > 0 && !line.StartsWith(Localization.Messages.aCG(), StringComparison.Ordinal))
				.ToList();
		}
		catch (Exception ex)
		{
			Logger.AppendLine(Localization.Messages.acz() + ex.Message);
			return new List<string>();
		}
	}

	public static void RunInBackground(Action onUpdated)
	{
		Task.Run(() =>
		{
			try
			{
				ReadCachedCodes(out _, out string cachedVersion);
				List<string> codes = LicenseClient.FetchEntitlements(out List<string> extras, out string version);
				// A null result means the fetch failed, and an unchanged version leaves the files
				// alone and skips the callback.
				if (codes == null || version == cachedVersion)
					return;

				Directory.CreateDirectory(CacheDirectory);
				File.WriteAllLines(CodesPath, new[] { Localization.Messages.acZ() + version }.Concat(codes), new UTF8Encoding(false));
				File.WriteAllLines(ExtrasPath, extras ?? new List<string>(), new UTF8Encoding(false));
				Logger.AppendLine(Localization.Messages.arr() + version + Localization.Messages.arS() + codes.Count.ToString()
					+ Localization.Messages.ars() + (extras?.Count ?? 0).ToString());
				// The callback runs on the thread-pool thread, not on the caller's thread.
				onUpdated?.Invoke();
			}
			catch (Exception ex)
			{
				Logger.AppendLine(Localization.Messages.arT() + ex.Message);
			}
		});
	}

	public static void SaveMappings(IEnumerable<RoomMapping> mappings)
	{
		List<RoomMapping> incoming = mappings
			.Where(m => !string.IsNullOrEmpty(m.Key) && !string.IsNullOrEmpty(m.Category))
			.ToList();
		if (incoming.Count == 0)
			return;

		Task.Run(() =>
		{
			// The lock serializes overlapping saves, so two tasks never read and rewrite the
			// pending file at once.
			lock (SyncRoot)
			{
				try
				{
					List<RoomMapping> all = LoadPending();
					all.AddRange(incoming);
					// Grouping keeps one mapping per key and value, the last one added, so new
					// entries replace older queued ones. Groups keep first-seen order, and only
					// the first 2000 are kept.
					all = all
						.GroupBy(m => m.Key + Localization.Messages.Cy() + m.Value)
						.Select(group => group.Last())
						.Take(2000)
						.ToList();

					bool sent = true;
					// Batches of 500 are sent in order, and sending stops at the first failure;
					// 1200 mappings go out as 500, 500 and 200.
					for (int i = 0; i < all.Count && sent; i += 500)
						sent = LicenseClient.ReportUsage(all.Skip(i).Take(500).ToList());

					Directory.CreateDirectory(CacheDirectory);
					if (sent)
					{
						File.Delete(PendingPath);
					}
					else
					{
						// After any failed batch, the whole merged list is written back and
						// replaces the previous queue.
						File.WriteAllLines(PendingPath,
							all.Select(m => m.Key + Localization.Messages.Cy() + m.Category + Localization.Messages.Cy() + m.Value),
							new UTF8Encoding(false));
					}
				}
				catch (Exception ex)
				{
					Logger.AppendLine(Localization.Messages.art() + ex.Message);
				}
			}
		});
	}

	private static List<RoomMapping> LoadPending()
	{
		if (!File.Exists(PendingPath))
			return new List<RoomMapping>();

		// Lines with fewer than three fields are dropped, and any fields beyond the third are
		// ignored.
		return File.ReadAllLines(PendingPath, Encoding.UTF8)
			.Select(line => line.Split('|'))
			.Where(parts => parts.Length >= 3)
			.Select(parts => new RoomMapping { Key = parts[0], Category = parts[1], Value = parts[2] })
			.ToList();
	}
}
