/*
 * Converts every .bmc or .bin file in a folder into one PNG contact sheet per file. Main picks a
 * bit depth for each file with GetProbableBpp. ReadFromFile then splits the file into back-to-back
 * tiles, each a 20-byte header followed by raw 64x64 pixels. Save lays the tiles out in rows on a
 * 32-bit canvas through RenderTiles and writes a PNG. Tile bitmaps are disposed once their file's
 * PNG is written.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RDPBitmapCacheParser {
	class BMCFile {
		BMCTile[]   _tiles;
		string      _filename;

		private BMCFile(BMCTile[] tiles, string filename) {
			_tiles = tiles;
			_filename = filename;
			Tiles = new ReadOnlyCollection<BMCTile>(_tiles);
		}

		/// <summary>
		/// Known cache file names decide the depth directly. Any other file is judged by size:
		/// under 20 MiB gives 16, 30 MiB or more gives 32, and in between gives 24. For example, a
		/// 25 MiB file gives 24.
		/// </summary>
		public static int GetProbableBpp(string filename) {
			switch (Path.GetFileName(filename).ToLowerInvariant()) {
				case "bcache2.bmc": return 8;
				case "bcache22.bmc": return 16;
				case "bcache23.bmc": return 24;
				case "bcache24.bmc": return 32;
			}

			FileInfo info = new FileInfo(filename);

			if (info.Length < 20 * 1024 * 1024) {
				return 16;
			} else if (info.Length >= 30 * 1024 * 1024) {
				return 32;
			}
			return 24;
		}

		/// <summary>
		/// Reads tiles until the stream position reaches its length. Each tile takes 20 +
		/// 64*64*bpp/8 bytes, so at 16 bpp every tile is 8212 bytes.
		/// </summary>
		public static BMCFile ReadFromFile(int bpp, string filename) {
			var hashes = new List<string>();
			var tiles = new List<BMCTile>();
			var offset = new List<long>();
			var offset_diff = new List<long>();
			using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				while (stream.Position < stream.Length) {
					 offset.Add(stream.Position);

					if (offset.Count >= 2) {
						offset_diff.Add(stream.Position - offset[offset.Count-2]);
					}

					var tile   = new BMCTile(bpp, stream);
					var header_hex = BitConverter.ToString(tile.RawHeader);

					hashes.Add(header_hex);
					tiles.Add(tile);
				}
			}

			return new BMCFile(tiles.ToArray(), filename);

		}

		public ReadOnlyCollection<BMCTile> Tiles { get; private set; }
	}

	class BMCTile {
		private Bitmap _bitmap;
		private BMCTileHeader _header;
		private byte[] _rawHeader;

		public Bitmap Bitmap {
			get { return _bitmap; }
			set { _bitmap = value; }
		}

		public BMCTileHeader Header {
			get { return _header; }
			set { _header = value; }
		}

		public byte[] RawHeader {
			get { return _rawHeader; }
			set { _rawHeader = value; }
		}

		/// <summary>
		/// The pixel block is always 64x64, whatever the header's SquareSize holds. If the stream
		/// ends inside a tile, ReadByte returns -1, which the byte cast writes as 255.
		/// </summary>
		internal unsafe BMCTile(int bpp, Stream stream) {
			_rawHeader = new byte[20];
			stream.Read(_rawHeader, 0, _rawHeader.Length);
			_header = new BMCTileHeader(_rawHeader);

			int width = 64;
			int height = 64;
			int no_bytes = width * height * (bpp / 8);

			_bitmap = new Bitmap(width, height, GetPixelFormat(bpp));

			BitmapData bd = _bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, _bitmap.PixelFormat);
			byte* pPixel = (byte*)bd.Scan0;

			// LockBits pads each row to a multiple of 4 bytes. At 8, 16, 24 and 32 bpp a 64-pixel
			// row is already 64, 128, 192 or 256 bytes, so the check passes. At 15 bpp, no_bytes
			// is 4096 (bpp/8 is 1) but the stride is 128, giving 8192, so it throws.
			if (bd.Stride * bd.Height != no_bytes) {
				throw new NotSupportedException("Unsupported bitmap stride");
			}

			for (int i = 0; i < no_bytes; i++) {
				*pPixel++ = (byte)stream.ReadByte();
			}

			_bitmap.UnlockBits(bd);
			// Rotating 180 degrees and then flipping on X is the same as a vertical flip. This
			// turns the stored bottom-up rows into top-down order.
			_bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
		}

		private PixelFormat GetPixelFormat(int bpp) {
			switch (bpp) {
				case 8: return PixelFormat.Format8bppIndexed;
				case 15: return PixelFormat.Format16bppRgb555;
				case 16: return PixelFormat.Format16bppRgb565;
				case 24: return PixelFormat.Format24bppRgb;
				case 32: return PixelFormat.Format32bppArgb;
				default: throw new ArgumentOutOfRangeException();
			}
		}
	}

	public struct BMCTileHeader {
		public ulong HashCode;
		public ushort SquareSize;
		public ushort Unknown1;
		public ushort Unknown2;
		public ushort Unknown3;
		public ushort Unknown4;
		public ushort Unknown5;

		/// <summary>
		/// Reads a 64-bit value at offset 0 and 16-bit values at offsets 8 to 18, in the machine's
		/// byte order. The array needs at least 20 bytes.
		/// </summary>
		public BMCTileHeader(byte[] bytes) {
			HashCode = BitConverter.ToUInt64(bytes, 0);
			SquareSize = BitConverter.ToUInt16(bytes, 8);
			Unknown1 = BitConverter.ToUInt16(bytes, 10);
			Unknown2 = BitConverter.ToUInt16(bytes, 12);
			Unknown3 = BitConverter.ToUInt16(bytes, 14);
			Unknown4 = BitConverter.ToUInt16(bytes, 16);
			Unknown5 = BitConverter.ToUInt16(bytes, 18);
		}
	}

	class Program {
		static void Main(string[] args) {
			if(args.Length != 2) {
				Console.WriteLine("Usage: RDPBitmapCacheParser <cache_folder> <output_folder>");
				Environment.Exit(1);
			}

			string cache_folder = args[0];
			if(!Directory.Exists(cache_folder)) {
				Console.WriteLine("Path doesn't exist");
				Environment.Exit(1);
			}

			string output_folder = args[1];
			// If creating the folder fails, a message is printed and the original exception is
			// rethrown, which ends the run.
			if(!Directory.Exists(output_folder)) {
				try {
					output_folder = Directory.CreateDirectory(output_folder).FullName;
				} catch(System.Exception) {
					Console.WriteLine("Failed to create output folder");
					throw;
				}
			}


			DirectoryInfo dir = new DirectoryInfo(cache_folder);
			FileInfo[] files = dir.GetFiles();
			List<string> bmc_bin_files = new List<string>();
			List<string> extensions = new List<string> { ".bmc", ".bin" };


			foreach(var file in files) {
				// Extensions are lowercased first, so .BMC and .Bin also match.
				if(extensions.Contains(file.Extension.ToLowerInvariant())) {
					bmc_bin_files.Add(file.Name);
				}
			}

			if(bmc_bin_files.Count == 0) {
				Console.WriteLine("Couldn't find files with .bmc or .bin extension");
				Environment.Exit(1);
			}

			Console.WriteLine("Found {0} bin/bmc files.", bmc_bin_files.Count);

			foreach(var bmc_bin_file in bmc_bin_files) {
				string file_name = Path.Combine(cache_folder, bmc_bin_file);
				BMCFile bmc_file = BMCFile.ReadFromFile(BMCFile.GetProbableBpp(file_name), file_name);
				Console.WriteLine("Loaded {0}, loaded {1} tiles.", bmc_bin_file, bmc_file.Tiles.Count);
				string output_file = Path.Combine(output_folder, bmc_bin_file + ".png");
				Save(output_file, bmc_file);
				// Tile bitmaps are released after each file, so memory does not grow across a
				// folder of files.
				foreach(var tile in bmc_file.Tiles) {
					tile.Bitmap.Dispose();
				}
				Console.WriteLine("Saved the result png file to {0}", output_file);
			}
		}

		/// <summary>
		/// Places tiles left to right and wraps to a new row when the next tile would pass the
		/// width. It stops once a row would pass the height. Each outline is drawn first and the
		/// tile image is drawn over it.
		/// </summary>
		static void RenderTiles(BMCFile bmc_file, Graphics g, int startIdx, int width, int height) {
			int x = 0;
			int y = 0;
			for (int i = 0; i < bmc_file.Tiles.Count; i++) {
				BMCTile tile = bmc_file.Tiles[i];

				var tileWidth = 64;
				g.DrawRectangle(Pens.Black, x, y, tileWidth, tileWidth);
				g.DrawImage(tile.Bitmap, x, y);
				x += tileWidth;

				if (x + tileWidth > width) {
					x = 0;
					y += tileWidth;
				}

				if (y + tileWidth > height) {
					break;
				}
			}
		}

		static void Save(string file_name, BMCFile bmc_file) {
			// 700/64 is 10, so the width is 640 with 10 tiles per row. Rows are a ceiling
			// division: 23 tiles give (23+9)/10 = 3 rows, so the height is 192. Math.Max keeps the
			// height at 64 when there are no tiles.
			int width = 64 * (700 / 64);
			int tilesPerRow = width / 64;
			int rows = (bmc_file.Tiles.Count + tilesPerRow - 1) / tilesPerRow;
			int height = Math.Max(1, rows) * 64;

			using (Bitmap img = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
				using (Graphics g = Graphics.FromImage(img)) {
					RenderTiles(bmc_file, g, 0, width, height);
					img.Save(file_name, ImageFormat.Png);
				}
			}
		}
	}
}
