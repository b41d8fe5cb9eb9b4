/*
 * Keeps a persistent first-in, first-out queue of T as numbered block files in one directory, plus
 * a props file and its backup that hold the first and last block ids. Einqueue gives each item a
 * rising version and appends it to the current block. When a block holds blockCapacity items, a
 * new block is opened and the oldest blocks are dropped once totalCapacity is exceeded. Peek
 * returns items from the oldest block onward with the highest version read, and Remove(version)
 * then deletes items up to that version from the front. The constructor rebuilds the state by
 * scanning existing files, and one lock guards all state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Storage
{
	public class MultiFileBlockQueueStorage<T> : IQueueStorage<T>
	{
		private readonly string blockFileNameFormatStr;

		private readonly string propBackupFileName;
		private readonly string propFileName;
		private readonly int blockCapacity;
		private readonly int totalCapacity;
		private readonly string storagePath;
		/// <summary>
		/// Written after each serialized item. Reading splits on it and drops empty entries, so the
		/// trailing delimiter yields no extra item.
		/// </summary>
		private readonly string[] ItemDelimiter = new[] { "\n++##++\n" };

		private object lockObject = new object();
		private int count;

		/// <summary>
		/// Items held in block currentBlockId. Reaching blockCapacity makes the next Einqueue open
		/// a new block.
		/// </summary>
		private int currentBlockCount;

		// is stored in a file
		private uint firstBlockId, currentBlockId;

		private ITextSerializer serializer;
		/// <summary>
		/// Last version handed out. On start it is restored from the last item of the last
		/// non-empty block, and Reset leaves it unchanged.
		/// </summary>
		private uint currentVersion;

		public MultiFileBlockQueueStorage(int blockCapacity, int totalCapacity, string storagePath, ITextSerializer serializer) :
			this(blockCapacity, totalCapacity, storagePath, "{0}.part.dat", "prop.dat", serializer)
		{
		}

		public MultiFileBlockQueueStorage(
			int blockCapacity, int totalCapacity, string storagePath, string fileNameFormatStr, string propFileName, ITextSerializer serializer)
		{
			Microsoft.Requires.Argument(blockCapacity > 0, "blockCapacity", "Must be > 0");
			Microsoft.Requires.Argument(totalCapacity > 0, "totalCapacity", "Must be > 0");
			Microsoft.Requires.NotNullOrEmpty(storagePath, "storagePath");
			Microsoft.Requires.NotNullOrEmpty(fileNameFormatStr, "fileNameFormatStr");
			Microsoft.Requires.NotNull(serializer, "serializer");

			if (!Directory.Exists(storagePath))
			{
				Directory.CreateDirectory(storagePath);
			}

			this.blockCapacity = blockCapacity;
			this.totalCapacity = totalCapacity;
			this.serializer = serializer;
			this.storagePath = storagePath;
			this.currentBlockCount = 0;

			blockFileNameFormatStr = fileNameFormatStr;
			this.propFileName = ToAbsolutePath(propFileName);
			propBackupFileName = ToAbsolutePath(propFileName + ".backup");
			// Must run after the paths and capacities above are set, because it reads the props
			// and block files through them.
			ReadStorage();
		}

		public void Einqueue(T item)
		{
			lock (lockObject)
			{
				if (currentBlockCount == blockCapacity)
				{
					AddNextBlock();
				}

				// Versions rise by one per item, so Remove can drop everything up to a version
				// that Peek reported.
				var result = new Info { item = item, version = ++currentVersion };
				SaveBlockItem(currentBlockId, result);
				++currentBlockCount;
				++count;
			}
		}

		public IEnumerable<T> Peek(int maxCount, out uint version)
		{
			Microsoft.Requires.Range(maxCount > 0, "maxCount", "Count must be > 0");

			lock (lockObject)
			{
				Microsoft.Verify.Operation(Count > 0, @"Storage is empty.");

				// If the oldest block is also the one being written, a new block is opened first,
				// so later Einqueue calls append elsewhere and not to the block being read.
				if (firstBlockId == currentBlockId)
				{
					AddNextBlock();
				}

				var result = new List<Info>(maxCount > count ? count : maxCount);
				var blockId = firstBlockId;
				// Example: with maxCount 5 and count 3, blocks are read until 3 items are
				// gathered. A block that would overshoot maxCount is cut with Take.
				while (result.Count < Math.Min(maxCount, count))
				{
					var items = ReadBlock(blockId++);
					if (result.Count + items.Count() > maxCount)
					{
						items = items.Take(maxCount - result.Count);
					}

					result.AddRange(items);
				}

				// The caller passes this version to Remove to drop the returned items along with
				// any older ones.
				version = result.Count == 0 ? 0 : result.Max(it => it.version);
				return result.Select(it => it.item).ToArray();
			}
		}

		public int Count => count;

		public int Remove(uint version)
		{
			int removed = 0;

			lock (lockObject)
			{
				for (uint blockId = firstBlockId; blockId <= currentBlockId; blockId++)
				{
					IEnumerable<Info> block = ReadBlock(blockId);
					var newItems = block.Where(it => it.version > version).ToArray();
					// Stops at the first block whose items all have versions above the given one,
					// or at an empty block when only one block remains.
					bool removeAny = block.Any() && block.Count() == newItems.Length || // block has had some items or
						!block.Any() && firstBlockId == currentBlockId; // block was empty and it is the last

					if (removeAny)
					{
						break;
					}

					removed += block.Count() - newItems.Count();

					// Example: blocks 1 (versions 1-3) and 2 (versions 4-5) with current block 3.
					// Remove(4) deletes block 1, rewrites block 2 holding only version 5, stops,
					// and returns 4.
					if (!newItems.Any())
					{
						// remove block

						WriteProps(propFileName, Math.Min(currentBlockId, blockId + 1), currentBlockId);
						WriteProps(propBackupFileName, Math.Min(currentBlockId, blockId + 1), currentBlockId);

						firstBlockId = Math.Min(currentBlockId, blockId + 1);

						// remove items count
						count -= block.Count();

						DeleteOldBlockFile(blockId);

						// if no files anymore - reset storage
						if (currentBlockId == firstBlockId && 0 == count)
						{
							Reset();
						}
					}
					else
					{
						// firstBlockId equals blockId here, because each earlier block in this
						// loop was deleted and firstBlockId moved past it.
						SaveBlock(firstBlockId, newItems);
						count -= block.Count() - newItems.Count();

						// was the last block?
						if (firstBlockId != currentBlockId)
						{
							break;
						}

						// Reached only when the rewritten block is also the one being appended to,
						// so its in-memory count must match the shortened file.
						currentBlockCount = newItems.Length;
						break;
					}
				}
			}

			return removed;
		}

		public uint BlockCount
		{
			get
			{
				lock (lockObject)
				{
					// Example: firstBlockId 3, currentBlockId 5 and currentBlockCount 2 give 3. An
					// empty current block is not counted.
					return currentBlockId - firstBlockId + (uint)(currentBlockCount > 0 ? 1 : 0);
				}
			}
		}

		private void AddNextBlock()
		{
			// Props are written, main file then backup, before the id changes, so a restart sees
			// the new range. A leftover file for the next id is deleted so the new block starts
			// empty.
			WriteProps(propFileName, firstBlockId, currentBlockId + 1);
			WriteProps(propBackupFileName, firstBlockId, currentBlockId + 1);

			var fn = GetBlockFileName(currentBlockId + 1);
			if (File.Exists(fn))
			{
				File.Delete(fn);
			}

			currentBlockId++;
			currentBlockCount = 0;

			// Example: with blockCapacity 100, totalCapacity 250 and count 400, 300 > 250 drops
			// the oldest block of 100 items. At 200 the loop stops.
			while (count - blockCapacity > totalCapacity)
			{
				// Remove old items to support amount capacity.
				IEnumerable<Info> block = ReadBlock(firstBlockId);
				fn = GetBlockFileName(firstBlockId);

				WriteProps(propFileName, firstBlockId + 1, currentBlockId);
				WriteProps(propBackupFileName, firstBlockId + 1, currentBlockId);

				firstBlockId++;
				count -= block.Count();

				if (File.Exists(fn))
				{
					File.Delete(fn);
				}
			}
		}

		private bool BlockExists(uint blockIndex)
		{
			return File.Exists(GetBlockFileName(blockIndex));
		}

		private void DeleteOldBlockFile(uint blockId)
		{
			var deleteOldBlockFile = GetBlockFileName(blockId);
			if (File.Exists(deleteOldBlockFile))
			{
				File.Delete(deleteOldBlockFile);
			}
		}

		/// <summary>
		/// Gets absolute path name of block file.
		/// </summary>
		/// <param name="i">File number.</param>
		private string GetBlockFileName(uint i)
		{
			return ToAbsolutePath(string.Format(blockFileNameFormatStr, i));
		}

		// Almost like the number of blocks used in worst case.
		private int MaxBlockCount()
		{
			// Example: totalCapacity 250 and blockCapacity 100 give 2 + 1 = 3.
			return (totalCapacity / blockCapacity) + 1;
		}

		private IEnumerable<Info> ReadBlock(uint blockId)
		{
			var result = new List<Info>();
			if (BlockExists(blockId))
			{
				var lines = File.ReadAllText(GetBlockFileName(blockId)).Split(ItemDelimiter, StringSplitOptions.RemoveEmptyEntries);
				foreach (string line in lines)
				{
					result.Add(serializer.Deserialize<Info>(line));
				}
			}

			return result;
		}

		private void ReadStorage()
		{
			// Falls back to the backup props file, and resets to blocks 1..1 when neither file can
			// be read.
			if (!ReadProps(propFileName, out firstBlockId, out currentBlockId))
			{
				if (!ReadProps(propBackupFileName, out firstBlockId, out currentBlockId))
				{
					// reset storage if file was not found or had been corrupted
					Reset();
				}
			}

			// The stored last id is discarded here. The scan of existing block files from
			// firstBlockId sets currentBlockId, count and currentVersion.
			currentBlockId = firstBlockId;

			IEnumerable<Info> block = null;

			// read blocks sequentially
			while (BlockExists(currentBlockId))
			{
				block = ReadBlock(currentBlockId);
				if (block.Any())
				{
					currentVersion = block.Last().version;
				}

				count += block.Count();
				++currentBlockId;
			}

			if (currentBlockId > firstBlockId)
			{
				--currentBlockId;
			}

			// block is the last block read, which is the current one, or null when no block file
			// exists.
			currentBlockCount = block != null ? block.Count() : 0;
		}

		private void Reset()
		{
			// Deletes only the block file at the old firstBlockId before returning to the 1..1
			// range.
			DeleteOldBlockFile(firstBlockId);

			firstBlockId = currentBlockId = 1;
			currentBlockCount = 0;
			count = 0;

			WriteProps(propFileName, firstBlockId, currentBlockId);
			WriteProps(propBackupFileName, firstBlockId, currentBlockId);
		}

		private void SaveBlock(uint blockId, IEnumerable<Info> items)
		{
			using (StreamWriter sw = new StreamWriter(GetBlockFileName(blockId), false, Encoding.UTF8))
			{
				foreach (Info item in items)
				{
					string str = serializer.Serialize(item);
					sw.Write(str);
					sw.Write(ItemDelimiter[0]);
				}
			}
		}

		private void SaveBlockItem(uint blockId, Info item)
		{
			var txt = serializer.Serialize(item);
			using (StreamWriter sw = new StreamWriter(GetBlockFileName(blockId), true, Encoding.UTF8))
			{
				sw.Write(txt);
				sw.Write(ItemDelimiter[0]);
			}
		}

		private string ToAbsolutePath(string fileName)
		{
			return Path.Combine(storagePath, fileName);
		}

		/// <summary>
		/// Loads file and deserializes index range.
		/// </summary>
		/// <param name="fileName">File container for serialized data.</param>
		/// <param name="first">First index.</param>
		/// <param name="last">Last index.</param>
		/// <returns>Returns whether any properties were successfully loaded.</returns>
		private bool ReadProps(string fileName, out uint first, out uint last)
		{
			Microsoft.Requires.NotNullOrEmpty(fileName, "fileName");
			// Defaults of 1..1 apply when the file is missing or empty, or reading it throws.
			last = first = 1;

			if (!File.Exists(fileName))
			{
				return false;
			}

			const int retryCount = 2;
			int tryCount = retryCount;
			string text = null;

			// Two attempts are made. An IOException on the second attempt is rethrown.
			while (tryCount-- > 0)
			{
				try
				{
					text = File.ReadAllText(fileName);

					if (string.IsNullOrEmpty(text))
					{
						// if file has been corrupted by an empty file - delete it!!! if file is opened and cannot be read throws exception and file remains
						File.Delete(fileName);
						return false;
					}

					break;
				}
				catch (IOException ex)
				{
					if (tryCount <= 0)
					{
						throw ex;
					}

					Log.Error("Retry open file");
				}
			}

			try
			{
				var props = serializer.Deserialize<Props>(text);
				first = props.First;
				last = props.Last;

				// check if range is valid
				Microsoft.Assumes.True(last >= first, "Bound range of file indexes is wrong.");
				return true;
			}
			catch (SerializationException)
			{
				Log.Error("Failed to read file '{0}'. Invalid format.", fileName);
				return false;
			}
			catch (Exception)
			{
				// Any other failure deletes the props file, so the next start falls back to the
				// backup or resets.
				File.Delete(fileName);
				return false;
			}
		}

		/// <summary>
		/// Serializes properties to file.
		/// </summary>
		/// <param name="propertyFileName">File name to store serialized data.</param>
		/// <param name="first">First block id.</param>
		/// <param name="last">Last block id.</param>
		private void WriteProps(string propertyFileName, uint first, uint last)
		{
			var p = new Props
			{
				First = first,
				Last = last
			};

			var serialized = serializer.Serialize(p);

			const int retryCount = 2;
			int tryCount = retryCount;
			while (tryCount-- > 0)
			{
				try
				{
					File.WriteAllText(propertyFileName, serialized);
					break;
				}
				catch (IOException ex)
				{
					if (tryCount <= 0)
					{
						throw;
					}

					Log.Info(ex, "Retry to open file");
				}
			}
		}

		private static readonly ILogger Log = LoggerFactory.Default.Create(@"Framework.Storage.MultiFileBlockQueueStorage");

		/// <summary>
		/// Serialized into the props file and its backup as the range of block ids.
		/// </summary>
		private struct Props
		{
			/// <summary>
			/// First index.
			/// </summary>
			public uint First { get; set; }

			/// <summary>
			/// Last index.
			/// </summary>
			public uint Last { get; set; }
		}

		/// <summary>
		/// One stored queue entry: the item and the version it was given by Einqueue.
		/// </summary>
		private struct Info
		{
			public T item;
			public uint version;
		}
	}
}
