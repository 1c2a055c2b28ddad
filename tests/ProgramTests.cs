/*
 * Tests the cache-to-PNG converter end to end by writing synthetic cache files into a per-test
 * temp folder, running the built executable under Mono and checking the PNG sheets it writes, its
 * exit codes and its messages. The colour-depth guess is also checked directly through
 * BMCFile.GetProbableBpp, first by file name and then by file size. The synthetic caches use a
 * 20-byte header and 64x64 pixels per tile, and only tile 0's first stored row differs, so
 * orientation can be checked.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace RDPBitmapCacheParser.Tests {
	public class ProgramTests : IDisposable {
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own random folder, and
		/// Dispose removes it recursively.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ProgramTests() {
			Directory.CreateDirectory(_dir);
		}

		public void Dispose() {
			Directory.Delete(_dir, true);
		}

		// Writes `count` tiles back to back: a 20-byte header, then 64x64 pixels of `tile(t)`,
		// but the first stored row of tile 0 is `firstRow`.
		static void WriteCache(string path, int count, Func<int, byte[]> tile, byte[] firstRow) {
			using (var stream = File.Create(path)) {
				for (int t = 0; t < count; t++) {
					stream.Write(new byte[20], 0, 20);
					for (int p = 0; p < 64 * 64; p++) {
						// The first 64 pixels of tile 0 are its first stored row.
						byte[] pixel = (t == 0 && p < 64) ? firstRow : tile(t);
						stream.Write(pixel, 0, pixel.Length);
					}
				}
			}
		}

		// Runs the built program as the README starts it, under Mono.
		static int Run(out string output, params string[] args) {
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RDPBitmapCacheParser.exe");
			var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using (var process = Process.Start(info)) {
				// Standard output and standard error are joined into one string so that assertions
				// can search either.
				output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		static Color Pixel(string png, int x, int y) {
			using (var sheet = new Bitmap(png)) {
				return sheet.GetPixel(x, y);
			}
		}

		[Fact]
		public void ConvertsEachCacheFileIntoATileSheet() {
			string cache = Path.Combine(_dir, "cache");
			// This nested output folder is not created here, so the test expects the program to
			// create it.
			string output = Path.Combine(_dir, "out", "sheets");
			Directory.CreateDirectory(cache);
			WriteCache(Path.Combine(cache, "bcache2.bmc"), 1, t => new byte[] { 3 }, new byte[] { 3 });
			WriteCache(Path.Combine(cache, "BCACHE23.BMC"), 2, t => new byte[] { 10, 20, 30 }, new byte[] { 10, 20, 30 });
			WriteCache(Path.Combine(cache, "bcache24.bmc"), 11, t => new byte[] { (byte)(t * 20), 100, 200, 255 }, new byte[] { 0, 0, 255, 255 });
			// No sheet should be written for this file.
			File.WriteAllText(Path.Combine(cache, "notes.txt"), "not a cache");

			string log;
			Assert.True(Run(out log, cache, output) == 0, log);

			// Ordinal sort puts uppercase first, and '.' sorts before '4', so bcache2 comes before
			// bcache24.
			Assert.Equal(new[] { "BCACHE23.BMC.png", "bcache2.bmc.png", "bcache24.bmc.png" },
				Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			using (var sheet = new Bitmap(Path.Combine(output, "bcache24.bmc.png"))) {
				// There are 11 tiles, 10 to a row, so the sheet is 640 pixels wide and 2 rows
				// high.
				Assert.Equal(new Size(640, 128), sheet.Size);
				// The 11th tile starts the second row.
				Assert.Equal(Color.FromArgb(255, 200, 100, 200), sheet.GetPixel(32, 96));
				// Tile 1 starts at x = 64, and its B = 20.
				Assert.Equal(Color.FromArgb(255, 200, 100, 20), sheet.GetPixel(96, 32));
				// Tile 0's first stored row is its bottom row.
				Assert.Equal(Color.FromArgb(255, 255, 0, 0), sheet.GetPixel(32, 63));
				Assert.Equal(Color.FromArgb(255, 200, 100, 0), sheet.GetPixel(32, 1));
			}
			// The stored bytes 10, 20, 30 read as B, G, R, so R is 30.
			Assert.Equal(Color.FromArgb(255, 30, 20, 10), Pixel(Path.Combine(output, "BCACHE23.BMC.png"), 96, 32));
			using (var indexed = new Bitmap(1, 1, PixelFormat.Format8bppIndexed)) {
				// An 8-bit value of 3 should map to entry 3 of the default 8bpp indexed palette.
				Assert.Equal(indexed.Palette.Entries[3].ToArgb(), Pixel(Path.Combine(output, "bcache2.bmc.png"), 32, 32).ToArgb());
			}
		}

		[Theory]
		[InlineData("bcache2.bmc", 8)]
		[InlineData("BCache22.BMC", 16)]
		[InlineData("bcache23.bmc", 24)]
		[InlineData("BCACHE24.BMC", 32)]
		public void GuessesTheDepthFromTheKnownNames(string name, int bpp) {
			Assert.Equal(bpp, BMCFile.GetProbableBpp(Path.Combine(_dir, name)));
		}

		[Theory]
		[InlineData(20L * 1024 * 1024 - 1, 16)]
		[InlineData(20L * 1024 * 1024, 24)]
		[InlineData(30L * 1024 * 1024 - 1, 24)]
		[InlineData(30L * 1024 * 1024, 32)]
		public void GuessesTheDepthFromTheSizeOfOtherFiles(long length, int bpp) {
			string file = Path.Combine(_dir, "cache0000.bin");
			using (var stream = File.Create(file)) {
				// SetLength sets the file size without writing pixel data.
				stream.SetLength(length);
			}
			Assert.Equal(bpp, BMCFile.GetProbableBpp(file));
		}

		[Fact]
		public void EndsWithExitCodeOneOnBadInput() {
			string log;
			// A single argument is rejected with the usage text.
			Assert.Equal(1, Run(out log, _dir));
			Assert.Contains("Usage: RDPBitmapCacheParser <cache_folder> <output_folder>", log);

			Assert.Equal(1, Run(out log, Path.Combine(_dir, "missing"), Path.Combine(_dir, "out")));
			Assert.Contains("Path doesn't exist", log);

			File.WriteAllText(Path.Combine(_dir, "notes.txt"), "not a cache");
			// The folder exists but has no .bmc or .bin file.
			Assert.Equal(1, Run(out log, _dir, Path.Combine(_dir, "out")));
			Assert.Contains("Couldn't find files with .bmc or .bin extension", log);
		}
	}
}
