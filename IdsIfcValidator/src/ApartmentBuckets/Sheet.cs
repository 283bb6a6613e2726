/*
 * Builds spreadsheet packages by writing a fixed set of XML parts into a zip archive, from rows of
 * cells kept in memory. Callers fill a Sheet with rows, column widths, frozen panes and merges,
 * then call Save for a one-sheet file or SaveWorkbook for several sheets in one file. Both paths
 * write the same parts in the same order, and the workbook, relationship and content-type parts
 * all number sheets 1 to n. Cells refer to the shared styles part by the integer value of their
 * Style. Sheet names are cleaned, cut and de-duplicated only when several sheets are saved
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ApartmentBuckets
{
	/// <summary>
	/// One cell value: a cell made by the text factory leaves Number null, and a cell made by the
	/// number factory leaves Text null and Indent zero.
	/// </summary>
	internal struct Cell
	{
		public static Cell Create(string text, CellStyle style = CellStyle.Text, int indent = 0)
		{
			Cell cell = default(Cell);
			cell.Text = text;
			cell.Style = style;
			cell.Indent = indent;
			return cell;
		}

		/// <summary>
		/// No text or indent is set here, so BuildWorksheet writes the number, or an empty styled
		/// cell when the number is null.
		/// </summary>
		public static Cell Create(double? number, CellStyle style)
		{
			Cell cell = default(Cell);
			cell.Number = number;
			cell.Style = style;
			return cell;
		}

		public string Text;

		public double? Number;

		public CellStyle Style;

		public int Indent;
	}

	internal sealed class Sheet
	{
		public Sheet()
		{
			// Every new sheet starts with the same default name, so sheets left unnamed collide
			// and get numbered suffixes in BuildSheetNames.
			this.name = Localization.Messages.Ir();
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public int FrozenRows
		{
			get
			{
				return this.frozenRows;
			}
			set
			{
				this.frozenRows = value;
			}
		}

		public int FrozenColumns
		{
			get
			{
				return this.frozenColumns;
			}
			set
			{
				this.frozenColumns = value;
			}
		}

		public int RowCount
		{
			get
			{
				return this.rows.Count;
			}
		}

		/// <summary>
		/// A null sequence still adds an empty row, so later rows keep their row numbers; the cells
		/// are copied, so changing the caller's collection afterwards has no effect.
		/// </summary>
		public void AddRow(IEnumerable<Cell> cells)
		{
			this.rows.Add((cells == null) ? new List<Cell>() : new List<Cell>(cells));
		}

		/// <summary>
		/// Adds no row: it replaces all column widths, in column order starting at column 1, and a
		/// null sequence clears them.
		/// </summary>
		public void SetColumnWidths(IEnumerable<double> widths)
		{
			this.columnWidths.Clear();
			if (widths != null)
			{
				this.columnWidths.AddRange(widths);
			}
		}

		/// <summary>
		/// Rows and columns are 1-based, as in CellReference; a range of one cell is dropped
		/// because it merges nothing, and ranges are stored as text without checking order or
		/// overlap.
		/// </summary>
		public void AddMerge(int firstRow, int firstColumn, int lastRow, int lastColumn)
		{
			if (firstRow == lastRow && firstColumn == lastColumn)
			{
				return;
			}
			this.merges.Add(Sheet.CellReference(firstRow, firstColumn) + Localization.Messages.gE() + Sheet.CellReference(lastRow, lastColumn));
		}

		/// <summary>
		/// Writes this sheet alone, using the fixed one-sheet parts; Name is written as it stands,
		/// without the cleaning that SaveWorkbook applies.
		/// </summary>
		public void Save(string path)
		{
			string directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			// The file is deleted first so that FileMode.CreateNew can succeed; CreateNew still
			// throws if another process creates the file in between.
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			using (FileStream fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
			{
				using (ZipArchive zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
				{
					Sheet.WriteEntry(zipArchive, Localization.Messages.apu(), Sheet.BuildContentTypes());
					Sheet.WriteEntry(zipArchive, Localization.Messages.apV(), Sheet.BuildRootRelationships());
					Sheet.WriteEntry(zipArchive, Localization.Messages.FT(), this.BuildWorkbook());
					Sheet.WriteEntry(zipArchive, Localization.Messages.FU(), Sheet.BuildWorkbookRelationships());
					Sheet.WriteEntry(zipArchive, Localization.Messages.Fz(), Sheet.BuildStyles());
					Sheet.WriteEntry(zipArchive, Localization.Messages.apv(), this.BuildWorksheet());
				}
			}
		}

		/// <summary>
		/// Sheets are written in list order as worksheet 1 to n, and every numbered part below is
		/// built from the same sheets.Count, so their ids match.
		/// </summary>
		public static void SaveWorkbook(string path, IList<Sheet> sheets)
		{
			if (sheets == null || sheets.Count == 0)
			{
				throw new InvalidOperationException(Localization.Messages.apW());
			}
			// Names are built before the old file is deleted, so a failure here leaves any
			// existing file in place.
			List<string> sheetNames = Sheet.BuildSheetNames(sheets);
			string directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			using (FileStream fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
			{
				using (ZipArchive zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
				{
					Sheet.WriteEntry(zipArchive, Localization.Messages.apu(), Sheet.BuildContentTypes(sheets.Count));
					Sheet.WriteEntry(zipArchive, Localization.Messages.apV(), Sheet.BuildRootRelationships());
					Sheet.WriteEntry(zipArchive, Localization.Messages.FT(), Sheet.BuildWorkbook(sheetNames));
					Sheet.WriteEntry(zipArchive, Localization.Messages.FU(), Sheet.BuildWorkbookRelationships(sheets.Count));
					Sheet.WriteEntry(zipArchive, Localization.Messages.Fz(), Sheet.BuildStyles());
					for (int i = 0; i < sheets.Count; i++)
					{
						Sheet.WriteEntry(zipArchive, Localization.Messages.Fw() + (i + 1).ToString() + Localization.Messages.Bw(), sheets[i].BuildWorksheet());
					}
				}
			}
		}

		/// <summary>
		/// Cleans each name and keeps it unique: the listed characters become spaces, the result is
		/// trimmed, an empty name gets a fallback plus its 1-based position, and anything past 31
		/// characters is cut.
		/// </summary>
		private static List<string> BuildSheetNames(IList<Sheet> sheets)
		{
			char[] invalidChars = new char[]
			{
				':',
				'\\',
				'/',
				'?',
				'*',
				'[',
				']'
			};
			// Uniqueness ignores case, so "Data" and "DATA" count as the same name.
			HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			List<string> names = new List<string>();
			for (int i = 0; i < sheets.Count; i++)
			{
				string text = sheets[i].Name ?? Localization.Messages.e();
				foreach (char oldChar in invalidChars)
				{
					text = text.Replace(oldChar, ' ');
				}
				text = text.Trim();
				if (text.Length == 0)
				{
					text = Localization.Messages.apw() + (i + 1).ToString();
				}
				if (text.Length > 31)
				{
					text = text.Substring(0, 31);
				}
				string name = text;
				// On a clash, suffix number 2, then 3 and so on, is tried until the name is free;
				// with a suffix of n characters, a 31-character base is cut to 31 - n first, so
				// the result stays at 31.
				for (int j = 2; !usedNames.Add(name); j++)
				{
					string suffix = Localization.Messages.BQ() + j.ToString() + Localization.Messages.BR();
					name = ((text.Length + suffix.Length > 31) ? (text.Substring(0, 31 - suffix.Length) + suffix) : (text + suffix));
				}
				names.Add(name);
			}
			return names;
		}

		/// <summary>
		/// Adds one entry per worksheet, numbered 1 to sheetCount, between the fixed opening and
		/// closing text.
		/// </summary>
		private static string BuildContentTypes(int sheetCount)
		{
			string text = Localization.Messages.e();
			for (int i = 1; i <= sheetCount; i++)
			{
				text = text + Localization.Messages.apX() + i.ToString() + Localization.Messages.apx();
			}
			return Localization.Messages.apY() + text + Localization.Messages.apy();
		}

		/// <summary>
		/// Sheet i (0-based) is written with sheet id and relationship id i + 1, which matches the
		/// ids made by BuildWorkbookRelationships.
		/// </summary>
		private static string BuildWorkbook(IList<string> sheetNames)
		{
			string text = Localization.Messages.e();
			for (int i = 0; i < sheetNames.Count; i++)
			{
				text = text + Localization.Messages.apZ() + Sheet.EscapeXml(sheetNames[i]) + Localization.Messages.apz() + (i + 1).ToString() + Localization.Messages.aQA() + (i + 1).ToString() + Localization.Messages.aQa();
			}
			return Localization.Messages.aQB() + text + Localization.Messages.aQb();
		}

		private static string BuildWorkbookRelationships(int sheetCount)
		{
			string text = Localization.Messages.e();
			for (int i = 1; i <= sheetCount; i++)
			{
				text = text + Localization.Messages.aQC() + i.ToString() + Localization.Messages.aQc() + i.ToString() + Localization.Messages.aQD();
			}
			// After the worksheets, one more relationship is added with id sheetCount + 1, so it
			// never clashes with a worksheet id; for 3 sheets the ids are 1, 2, 3 and 4.
			return Localization.Messages.aQd() + text + Localization.Messages.aQC() + (sheetCount + 1).ToString() + Localization.Messages.aQE();
		}

		private static void WriteEntry(ZipArchive archive, string entryName, string content)
		{
			// The writer is disposed before the entry stream, so its buffered text is flushed into
			// the entry; UTF8Encoding(false) writes no byte-order mark.
			using (Stream stream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open())
			{
				using (StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding(false)))
				{
					streamWriter.Write(content);
				}
			}
		}

		private static string BuildContentTypes()
		{
			return Localization.Messages.aQe();
		}

		private static string BuildRootRelationships()
		{
			return Localization.Messages.aQF();
		}

		private string BuildWorkbook()
		{
			return Localization.Messages.aQf() + Sheet.EscapeXml(this.Name) + Localization.Messages.aQG();
		}

		private static string BuildWorkbookRelationships()
		{
			return Localization.Messages.aQg();
		}

		private static string BuildStyles()
		{
			string text = Localization.Messages.aQH();
			// Cells choose a format by number, the integer value of their Style, so inserting or
			// reordering these BuildCellFormat calls changes what every style value points to.
			return Localization.Messages.aQh() + text + Localization.Messages.aQI() + text + Localization.Messages.aQi() + text + Localization.Messages.aQJ() + text + Localization.Messages.aQj() + Sheet.BuildCellFormat(Localization.Messages.BD(), 0, 0, 1, Localization.Messages.bh()) + Sheet.BuildCellFormat(Localization.Messages.BD(), 1, 0, 1, Localization.Messages.bh()) + Sheet.BuildCellFormat(Localization.Messages.BD(), 1, 2, 1, Localization.Messages.aQK()) + Localization.Messages.aQk() + Sheet.BuildCellFormat(Localization.Messages.aQL(), 0, 0, 1, Localization.Messages.bI()) + Sheet.BuildCellFormat(Localization.Messages.aQL(), 1, 0, 1, Localization.Messages.bI()) + Sheet.BuildCellFormat(Localization.Messages.aQl(), 0, 0, 1, Localization.Messages.bI()) + Sheet.BuildCellFormat(Localization.Messages.aQl(), 1, 0, 1, Localization.Messages.bI()) + Sheet.BuildCellFormat(Localization.Messages.aQM(), 0, 0, 1, Localization.Messages.bI()) + Sheet.BuildCellFormat(Localization.Messages.aQM(), 1, 0, 1, Localization.Messages.bI()) + Localization.Messages.aQm();
		}

		private static string BuildCellFormat(string formatId, int fontId, int fillId, int borderId, string alignment)
		{
			return Localization.Messages.aQN() + formatId + Localization.Messages.aQn() + fontId.ToString() + Localization.Messages.aQO() + fillId.ToString() + Localization.Messages.aQo() + borderId.ToString() + Localization.Messages.aQP() + alignment + Localization.Messages.aQp();
		}

		private string BuildWorksheet()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Localization.Messages.aQQ());
			stringBuilder.Append(Localization.Messages.aQq());
			stringBuilder.Append(Localization.Messages.aQR());
			// The pane section is written only if something is frozen; its top-left cell is the
			// first unfrozen one, so one frozen row and no frozen columns gives A2.
			if (this.FrozenRows > 0 || this.FrozenColumns > 0)
			{
				stringBuilder.Append(Localization.Messages.aQr());
				if (this.FrozenColumns > 0)
				{
					stringBuilder.Append(Localization.Messages.aQS()).Append(this.FrozenColumns).Append(Localization.Messages.br());
				}
				if (this.FrozenRows > 0)
				{
					stringBuilder.Append(Localization.Messages.aQs()).Append(this.FrozenRows).Append(Localization.Messages.br());
				}
				stringBuilder.Append(Localization.Messages.aQT()).Append(Sheet.CellReference(this.FrozenRows + 1, this.FrozenColumns + 1)).Append(Localization.Messages.br());
				stringBuilder.Append(Localization.Messages.aQt());
			}
			stringBuilder.Append(Localization.Messages.aQU());
			if (this.columnWidths.Count > 0)
			{
				stringBuilder.Append(Localization.Messages.aQu());
				// Each width is written for a single column, with the first and last column both
				// set to i + 1.
				for (int i = 0; i < this.columnWidths.Count; i++)
				{
					stringBuilder.Append(Localization.Messages.aQV()).Append(i + 1).Append(Localization.Messages.aQv()).Append(i + 1).Append(Localization.Messages.aQW()).Append(Sheet.FormatNumber(this.columnWidths[i])).Append(Localization.Messages.aQw());
				}
				stringBuilder.Append(Localization.Messages.aQX());
			}
			stringBuilder.Append(Localization.Messages.aQx());
			for (int j = 0; j < this.rows.Count; j++)
			{
				List<Cell> cells = this.rows[j];
				stringBuilder.Append(Localization.Messages.aQY()).Append(j + 1).Append(Localization.Messages.aQy());
				for (int k = 0; k < cells.Count; k++)
				{
					Cell cell = cells[k];
					// A cell with no number and no text is skipped only when its style is CellStyle.Text;
					// with any other style it is kept, so formatting such as fills still appears
					// on blank cells.
					bool isEmpty = cell.Number == null && string.IsNullOrEmpty(cell.Text);
					if (!isEmpty || cell.Style != CellStyle.Text)
					{
						stringBuilder.Append(Localization.Messages.aQZ()).Append(Sheet.CellReference(j + 1, k + 1)).Append(Localization.Messages.aQz()).Append((int)cell.Style).Append(Localization.Messages.br());
						// When a cell has both a number and text, the number wins and the text is
						// dropped.
						if (cell.Number != null)
						{
							stringBuilder.Append(Localization.Messages.aqA()).Append(Sheet.FormatNumber(cell.Number.Value)).Append(Localization.Messages.aqa());
						}
						else if (isEmpty)
						{
							stringBuilder.Append(Localization.Messages.aqC());
						}
						else
						{
							// Indenting comes before escaping, so the added spaces are never
							// escaped.
							stringBuilder.Append(Localization.Messages.aqB()).Append(Sheet.EscapeXml(Sheet.GetDisplayText(cell))).Append(Localization.Messages.aqb());
						}
					}
				}
				stringBuilder.Append(Localization.Messages.aqc());
			}
			stringBuilder.Append(Localization.Messages.aqD());
			if (this.merges.Count > 0)
			{
				// The merge count is written with the list, so it always matches the number of
				// ranges that follow.
				stringBuilder.Append(Localization.Messages.aqd()).Append(this.merges.Count).Append(Localization.Messages.aQy());
				foreach (string value in this.merges)
				{
					stringBuilder.Append(Localization.Messages.aqE()).Append(value).Append(Localization.Messages.aQa());
				}
				stringBuilder.Append(Localization.Messages.aqe());
			}
			stringBuilder.Append(Localization.Messages.aqF());
			return stringBuilder.ToString();
		}

		private static string GetDisplayText(Cell cell)
		{
			// Each indent level adds four leading spaces, so indent 2 puts 8 spaces before the
			// text; zero or negative indents leave the text unchanged.
			if (cell.Indent <= 0)
			{
				return cell.Text;
			}
			return new string(' ', cell.Indent * 4) + cell.Text;
		}

		private static string FormatNumber(double value)
		{
			// The invariant culture keeps the decimal separator the same whatever the machine's
			// regional settings are.
			return value.ToString(Localization.Messages.aFl(), CultureInfo.InvariantCulture);
		}

		public static string CellReference(int row, int column)
		{
			return Sheet.ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Bijective base 26 with no zero digit: 1 gives A, 26 gives Z, and for 28 the steps are
		/// (27 % 26 = 1, giving B, then column 1) and (0, giving A), so the result is AB; zero or
		/// negative columns give an empty string.
		/// </summary>
		public static string ColumnName(int column)
		{
			string text = Localization.Messages.e();
			while (column > 0)
			{
				int digit = (column - 1) % 26;
				char c = (char)(65 + digit);
				text = c.ToString() + text;
				column = (column - 1) / 26;
			}
			return text;
		}

		private static string EscapeXml(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return Localization.Messages.e();
			}
			// The replacements run in a fixed order, and each one works on the output of the one
			// before, so changing the order can change the result.
			return value.Replace(Localization.Messages.CM(), Localization.Messages.Cm()).Replace(Localization.Messages.CN(), Localization.Messages.Cn()).Replace(Localization.Messages.bY(), Localization.Messages.CO()).Replace(Localization.Messages.br(), Localization.Messages.Co()).Replace(Localization.Messages.dx(), Localization.Messages.e()).Replace(Localization.Messages.Nz(), Localization.Messages.dw());
		}

		/// <summary>
		/// Each inner list is one row in order, and a cell's position in its list decides its
		/// column.
		/// </summary>
		private readonly List<List<Cell>> rows = new List<List<Cell>>();

		/// <summary>
		/// Ranges are stored as finished text made by AddMerge and written out unchanged.
		/// </summary>
		private readonly List<string> merges = new List<string>();

		private readonly List<double> columnWidths = new List<double>();

		private string name;

		private int frozenRows;

		private int frozenColumns;

		private const string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
	}

	/// <summary>
	/// Cell style: the value is the index of the cell format that BuildStyles writes, in its order
	/// (plain, bold and header text, title, then a plain and a bold form of each of the three
	/// number formats).
	/// </summary>
	internal enum CellStyle
	{
		Text,
		BoldText,
		Header,
		Title,
		TwoDecimals,
		BoldTwoDecimals,
		Integer,
		BoldInteger,
		FourDecimals,
		BoldFourDecimals
	}
}
