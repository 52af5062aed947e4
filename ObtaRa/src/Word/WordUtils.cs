/*
 * Fills Word templates through Aspose.Words by finding named bookmarks and writing images, table
 * rows, check marks and split text at them, and also renders documents to one bitmap per page. The
 * fill methods move a caller-supplied DocumentBuilder to a bookmark before writing, so each call
 * changes the builder's position. Table and split-text filling both use GetCellLocation, which
 * turns a bookmark inside a table cell into table, row and column indexes for MoveToCell. Much of
 * the input is carried in the bookmark names: underscore-separated parts give the maximum row
 * count, column name, cell count or check value. GetTimeFormat is a separate lookup of date-time
 * format strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Aspose.Words;
using System.Drawing;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;

namespace ObtaRa.Word
{
    /// <summary>
    /// 病历中Word定位插入数据等对象的工具类
    /// <remarks>文件为基于2.10版本：Aspose_.Words_for_.NET_20.11.zip替换ItextLib中的工具函数</remarks>
    /// </summary>
    internal class WordUtils
    {
        /// <summary>
        /// 向书签处写入图片
        /// <remarks>
        /// <para>2016-07-18 +Picture720p自身嵌入文件的重写逻辑</para>
        /// </remarks>
        /// </summary>
        /// <param name="builder">构建器</param>
        /// <param name="bookMarkName">书签标记名称</param>
        /// <param name="widthHeight">新的宽高，如果为空或格式不正确则按默认保存</param>
        /// <param name="imageData">图片数据</param>
        public static void InsertShape(Aspose.Words.DocumentBuilder builder, string bookMarkName, string widthHeight, byte[] imageData)
        {
            if (string.IsNullOrEmpty(bookMarkName) || imageData == null || builder == null) return;
            double width = 0;
            double height = 0;

            // The size is given in millimetres as "WIDTHxHEIGHT", matched case-insensitively.
            // Input that does not split into exactly two parts leaves both values at 0, so the
            // image keeps its own size; two parts that fail to parse throw instead.
            string[] sizeParts = widthHeight.ToUpper().Split('X');
            if (sizeParts.Length == 2)
            {
                if (!double.TryParse(sizeParts[0], out width) || !double.TryParse(sizeParts[1], out height))
                {
                    throw new ArgumentException(string.Format("图片标签[{0}]中宽度或高度设置错误！", bookMarkName));
                }
            }

            //毫米转磅
            width = width * 72f / 25.4f;
            // For example, "50x30" gives 50 * 72 / 25.4 ≈ 141.73 by 30 * 72 / 25.4 ≈ 85.04 points.
            height = height * 72f / 25.4f;

            builder.MoveToBookmark(bookMarkName);
            // A positive product means a usable size was parsed; zero from the default path falls
            // back to inserting the image at its own size.
            Shape img = width * height > 0 ? builder.InsertImage(imageData, width, height)
                : builder.InsertImage(imageData);//720p兼容做法

            if (img != null)
            {
                // With no text wrapping the picture floats, and it is centred horizontally
                // relative to the column and centred vertically.
                img.WrapType = WrapType.None;
                img.RelativeHorizontalPosition = RelativeHorizontalPosition.Column;
                img.VerticalAlignment = VerticalAlignment.Center;
                img.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }

        /// <summary>
        /// 向书签处写入浮动图片 2017-06-09改为兼容批量修改
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="builder"></param>
        /// <param name="bookMarkName"></param>
        /// <param name="widthHeight"></param>
        /// <param name="imageData"></param>
        public static void InsertShape(Aspose.Words.Document doc, DocumentBuilder builder, string bookMarkName, string widthHeight, byte[] imageData)
        {
            // Does the same as the builder-only overload, but builds the Shape node itself so it
            // can set properties before insertion instead of placing the picture inline through
            // InsertImage.
            if (string.IsNullOrEmpty(bookMarkName) || imageData == null || builder == null) return;

            double width = 0;
            double height = 0;

            // Parses the size the same way as the other overload: a missing "x" leaves 0 by 0, and
            // two bad numbers throw.
            string[] sizeParts = widthHeight.ToUpper().Split('X');
            if (sizeParts.Length == 2)
            {
                if (!double.TryParse(sizeParts[0], out width) || !double.TryParse(sizeParts[1], out height))
                {
                    throw new ArgumentException(string.Format("图片标签[{0}]中宽度或高度设置错误！", bookMarkName));
                }
            }
            //毫米转磅
            width = width * 72f / 25.4f;
            height = height * 72f / 25.4f;

            Aspose.Words.Drawing.Shape img = new Aspose.Words.Drawing.Shape(doc, ShapeType.Image);

            img.Width = width;
            img.Height = height;

            // Any bookmark whose name contains "stamp", in any letter case, puts the picture
            // behind the text so it overlays the page content instead of displacing it.
            if (bookMarkName.ToLower().Contains("stamp"))
            {
                img.BehindText = true;
            }

            // The image bytes must be set before the fallback below, because ImageSize is read
            // from the loaded image data.
            img.ImageData.ImageBytes = imageData;
            // An empty or malformed size leaves the picture at its own size.
            if (width * height <= 0)
            {
                img.Width = img.ImageData.ImageSize.WidthPoints;
                img.Height = img.ImageData.ImageSize.HeightPoints;
            }
            // The finished node is placed at the bookmark's position in the document.
            builder.MoveToBookmark(bookMarkName);
            builder.InsertNode(img);
        }

        /// <summary>
        /// 根据数据表填充表格数据
        /// </summary>
        /// <param name="doc">Word</param>
        /// <param name="builder">Word构建器</param>
        /// <param name="tabFieldName">定位标签名称</param>
        /// <param name="data">数据表</param>
        /// <param name="columnNames">标签Word列名列表</param>
        public static void AddDataToTable(Aspose.Words.Document doc, DocumentBuilder builder, string tabFieldName, DataTable data, List<string> columnNames)
        {
            // Nothing is written when the bookmark name, data rows or column marks are missing;
            // the document is left unchanged.
            if (string.IsNullOrEmpty(tabFieldName) || data == null || data.Rows.Count == 0) return;
            if (columnNames == null || columnNames.Count == 0) return;

            //s_tab_mrjlzk_xm_5  tab_xzsjzk_bm_1:s_tab_XXXX_列名_多出最大行数
            string[] tagParts = tabFieldName.Split('_');

            // For "s_tab_mrjlzk_xm_5" the parts are s, tab, mrjlzk, xm, 5; for "tab_xzsjzk_bm_1"
            // they are tab, xzsjzk, bm, 1.
            if (tagParts.Length < 4)
            {
                throw new ArgumentException(string.Format("数据表定位标签[{0}]中命名不符合规范，拆分长度错误！", tabFieldName));
            }
            //s_tab前缀
            int start = tagParts[0] == "s" ? 1 : 0;

            // The last name part is the number of rows the template table already holds for data,
            // counted from the bookmark's row: 5 in the first example above, 1 in the second.
            int maxRow = 0;
            //最大行数
            if (!int.TryParse(tagParts[3 + start], out maxRow))
            {
                throw new ArgumentException(string.Format("数据表定位标签[{0}]中最大行数错误！", tabFieldName));
            }

            builder.MoveToBookmark(tabFieldName);
            //当前书签段落的父节点Parent
            CompositeNode parentCell = builder.CurrentParagraph.ParentNode;

            // The bookmark must sit directly in a table cell; this cell is the top-left corner of
            // the filled area.
            if (!(parentCell is Cell))
            {
                throw new InvalidCastException(string.Format("标签[{0}]未在起始单元格中！", tabFieldName));
            }

            //起始行列
            Cell cellTag = parentCell as Cell;
            Row rowTag = cellTag.ParentRow;
            Aspose.Words.Tables.Table tableTag = rowTag.ParentTable;

            // The location is taken before rows are added. New rows go in at or after the start
            // row, so its index stays valid.
            CellLocation cellLocation = GetCellLocation(doc, builder, tabFieldName);

            //行数超出最大行数，插人加行
            if (data.Rows.Count > maxRow)
            {
                // Example: 7 data rows with maxRow 5 run this loop twice, copying the last
                // template row (RowIndex + 4) each time and inserting the copy before it, so the
                // table ends with 7 data rows.
                for (int ii = 0; ii < data.Rows.Count - maxRow; ii++)
                {
                    //反向插入，否则wordML中会重复表格头尾
                    Row row = tableTag.Rows[cellLocation.RowIndex + maxRow - 1];
                    //此处必须使用深度克隆连同其中的单元格均被克隆
                    Row newRow = (Row)row.Clone(true);
                    tableTag.InsertBefore(newRow, row);
                }
            }

            //按行按列创建标签Bookmark
            string tabMark = start > 0 ? string.Format("s_tab_{0}_", tagParts[1 + start]) : string.Format("tab_{0}_", tagParts[1 + start]);

            // Data row ii goes to table row RowIndex + ii. A mark's column offset is its position
            // among this table's marks in columnNames, so that list must follow the template's
            // left-to-right column order.
            for (int ii = 0; ii < data.Rows.Count; ii++)
            {
                // Only this table's marks count as columns; a mark whose column the data table
                // lacks still takes its column, left empty.
                int column = -1;
                // Marks for other tables in the same list are skipped without taking a column
                // slot.
                for (int jj = 0; jj < columnNames.Count; jj++)
                {
                    string columnMark = columnNames[jj];

                    //必须列名以tab_开始，否则跳出，防止跨表填充，列名数据表必须有
                    if (!columnMark.StartsWith(tabMark)) continue;
                    column++;

                    //Word标签中的列名

                    string colTxt = columnMark.Split('_')[2 + start];

                    if (!data.Columns.Contains(colTxt)) continue;

                    //注意！！！ builder移动到Bookmark的单元格后对Bookmark进行删除，
                    //此时无法继续写入！
                    string writeTxt = data.Rows[ii][colTxt].ToString();
                    //按照原始位置处理，会出现grid_index未完全拆分错误
                    builder.MoveToCell(cellLocation.TableIndex, cellLocation.RowIndex + ii, cellLocation.ColumnIndex + column, 0);
                    builder.Write(writeTxt);
                }
            }
        }

        /// <summary>
        /// 获取系统时间格式化字符串
        /// </summary>
        /// <param name="flag">标志</param>
        /// <returns>字符串</returns>
        public static string GetTimeFormat(int flag)
        {
            //bmComplateTime5/bmCompTime5
            string timeFlag = "yyyy-M-d";

            // Flags 1 to 6 select a .NET custom date-time format; any other flag returns the same
            // "yyyy-M-d" as flag 1. "M" and "d" give unpadded month and day, while "MM" and "dd"
            // pad them to two digits.
            switch (flag)
            {
                case 1:
                    timeFlag = "yyyy-M-d";
                    break;
                case 2:
                    timeFlag = "yyyy-MM-dd";
                    break;
                case 3:
                    timeFlag = "yyyy年M月d日";
                    break;
                case 4:
                    timeFlag = "yyyy-MM-dd HH:mm:ss";
                    break;
                case 5:
                    timeFlag = " yyyy年M月d日 H时m分s秒";
                    break;
                case 6:
                    timeFlag = "HH:mm:ss";
                    break;
                default:
                    break;
            }

            return timeFlag;
        }

        /// <summary>
        /// 向单元格中添加是否多选框
        /// <remarks>
        /// 标准格式<br/>
        /// 非浮选控件类型 chkbox_AllowKLZC_0 和chkbox_AllowKLZC_1/s_chkbox_AllowKLZC_0<br/>
        /// 浮选控件类型 chkbox_AllowKLZC_0 和chkbox_AllowKLZC_1/s_chkbox_AllowKLZC_0
        /// </remarks>
        /// </summary>
        /// <param name="doc">Word</param>
        /// <param name="builder">Word构建器</param>
        /// <param name="bookmarkNames">书签名称文档集合</param>
        /// <param name="fieldName">文档列名称或控件名称</param>
        /// <param name="value">整数、bool类型或1,2,3逗号分隔的字符</param>
        public static void AddCheckedStateBox(Aspose.Words.Document doc, DocumentBuilder builder, List<string> bookmarkNames, string fieldName, object value)
        {
            // Whether the bookmarks use the "s_" naming is decided from the first name in the list
            // alone and applied to every check value.
            if (bookmarkNames == null || bookmarkNames.Count == 0 || string.IsNullOrEmpty(fieldName) || value == null) return;

            bool isUserControl = bookmarkNames.First().StartsWith("s_");
            string valueText = value.ToString();
            //由移动端2016.5.3版本传回的基本类型(只有bool值，整数Int依然不修改，依然按"0/1"输入)无ToString方法？
            if (value.GetType() == typeof(bool))
            {
                // A bool is mapped to "1" or "0" so it matches the same bookmark suffixes as an
                // integer value.
                valueText = (bool)value ? "1" : "0";
            }

            // Each comma-separated value names one bookmark. For field "AllowKLZC" and value
            // "0,1", the bookmarks "chkbox_AllowKLZC_0" and "chkbox_AllowKLZC_1" are looked up.
            string[] checks = valueText.Split(',');
            //此处做法必须为Word图示字符定义字符集为Wingdings 2
            foreach (string check in checks)
            {
                string bookmark = isUserControl ? string.Format("s_chkbox_{0}_{1}", fieldName, check) : string.Format("chkbox_{0}_{1}", fieldName, check);
                // Values with no matching bookmark in the list are skipped silently.
                if (bookmarkNames.Contains(bookmark))
                {
                    builder.MoveToBookmark(bookmark);

                    // The mark is a single character rendered in the Wingdings 2 font at 14 points
                    // and inserted as its own run at the bookmark.
                    Aspose.Words.Run r = new Aspose.Words.Run(doc);
                    r.Font.Name = "Wingdings 2";
                    r.Font.Size = 14;
                    //83->对号;82->X;81->J;80->o倒立
                    r.Text = Encoding.ASCII.GetString(new byte[] { 82 });

                    //final 2016.4.6 支持浮动图片与对号X整体居中
                    builder.InsertNode(r);

                    //2016-08-04补充调整Wingdings 2中存在非Kab字符X的尺寸与后续不匹配的BUG
                    if (builder.CurrentParagraph != null)
                    {
                        // IndexOf returns -1 when the run is not in the current paragraph, which
                        // makes chkId 0 and skips the adjustment. The Count check makes sure a
                        // following run exists.
                        int chkId = builder.CurrentParagraph.Runs.IndexOf(r) + 1;
                        if (chkId > 0 && builder.CurrentParagraph.Runs.Count > chkId)
                        {
                            Run r2 = builder.CurrentParagraph.Runs[chkId];
                            // When the next run starts with an empty box character, that box is
                            // dropped and the mark is sized 2 points larger than the run, so the
                            // mark takes the box's place.
                            if (r2.Text.StartsWith("□"))
                            {
                                r.Font.Size = r2.Font.Size + 2;
                                r2.Text = r2.Text.Substring(1);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 向单元格中拆分填充文字
        /// </summary>
        /// <param name="doc">Word</param>
        /// <param name="builder">Word构建器</param>
        /// <param name="cellBookmarks">单元格书签名称</param>
        /// <param name="value">原始文本</param> 
        /// <remarks>
        /// <para>格式Bookmark(www_shpd_spt_C9M2)</para>
        /// <para>前缀为:shpd_spt_  => SplitTextPingDing</para>
        /// <para>C9 => 单元格数 </para>
        /// <para>M2 => 合并行数 2行 非必须参数</para>
        /// </remarks>
        public static void AddSplitText(Aspose.Words.Document doc, DocumentBuilder builder, List<string> cellBookmarks, string value)
        {
            string fillText = value.Trim();

            // Trimmed text that is empty writes nothing into the cells.
            if (string.IsNullOrEmpty(fillText) || cellBookmarks == null || cellBookmarks.Count == 0) return;

            foreach (string mark in cellBookmarks)
            {
                string[] markSpan = mark.Split('_');
                // Only bookmarks containing "spt_" in any letter case are handled; others in the
                // list are ignored.
                if (string.IsNullOrEmpty(mark) || !mark.ToLower().Contains("spt_") || markSpan.Length < 2) continue;

                int cellCount = 0;
                string markTag = markSpan[markSpan.Length - 1].ToUpper();
                bool isMergeAttri = false;

                // Reads the cell count from the last '_' part ("C9"); if that part is not a cell
                // count, such as "M2", it tries the part before it once. Without a cell count
                // the mark is skipped.
                while (true)
                {
                    if (markTag.StartsWith("C") && markTag.Length >= 2 && int.TryParse(markTag.Substring(1), out cellCount))
                        break;
                    int rowCount = 0;
                    //如果单元格尾部标记为合并行则做如下处理，显示为Cn_Mx标志目前不完善
                    if (markTag.StartsWith("M") && markTag.Length >= 2 && int.TryParse(markTag.Substring(1), out rowCount) && isMergeAttri)
                        break;
                    if (isMergeAttri)
                        break;
                    markTag = markSpan[markSpan.Length - 2].ToUpper();
                    isMergeAttri = true;
                }
                // A mark with no readable "C" cell count is skipped.
                if (cellCount <= 0) continue;

                CellLocation cellLocation = new CellLocation();

                try
                {
                    // A bookmark that is not inside a table cell makes GetCellLocation throw; that
                    // mark is then skipped and the rest are still filled.
                    cellLocation = GetCellLocation(doc, builder, mark);
                }
                catch
                {
                    continue;
                }

                // Text longer than the cell count does not fit one character per cell. For
                // example, 12 characters with C9 merge the nine cells into one and write the whole
                // text there.
                if (fillText.Length > cellCount)
                {
                    for (int jj = 0; jj < cellCount; jj++)
                    {
                        builder.MoveToCell(cellLocation.TableIndex, cellLocation.RowIndex, cellLocation.ColumnIndex + jj, 0);
                        Cell cell = builder.CurrentParagraph.ParentNode as Cell;

                        if (cell == null) continue;
                        // The first cell starts the horizontal merge and each following cell
                        // merges into the one before it.
                        cell.CellFormat.HorizontalMerge = jj.Equals(0) ? CellMerge.First : CellMerge.Previous;
                    }

                    builder.MoveToBookmark(mark);
                    //2016-05-19 清空文本后写入合并后的文本(非末尾追加)
                    if (builder.CurrentParagraph.Runs.Count > 0)
                    {
                        // Runs are removed from the end so that the remaining indexes stay valid.
                        // Only Run nodes go, so the bookmark itself stays in the paragraph.
                        for (int ii = builder.CurrentParagraph.Runs.Count - 1; ii >= 0; ii--)
                        {
                            builder.CurrentParagraph.Runs.RemoveAt(ii);
                        }
                    }
                    //Word 2016-05-19文件改造提高拆分多余单元格的兼容性
                    builder.Write(fillText);
                }
                else
                {
                    //按列拆分文字并写入
                    for (int jj = 0; jj < fillText.Length; jj++)
                    {
                        builder.MoveToCell(cellLocation.TableIndex, cellLocation.RowIndex, cellLocation.ColumnIndex + jj, 0);

                        //2016-05-19 清空文本后写入合并后的文本(非末尾追加)
                        if (builder.CurrentParagraph.Runs.Count > 0)
                        {
                            // Clears the cell's first paragraph before writing, so the character
                            // replaces the template text instead of being added to it.
                            for (int ii = builder.CurrentParagraph.Runs.Count - 1; ii >= 0; ii--)
                            {
                                builder.CurrentParagraph.Runs.RemoveAt(ii);
                            }
                        }
                        //Word 2016-05-19文件改造提高拆分多余单元格的兼容性
                        builder.Write(fillText[jj].ToString());
                    }
                }
            }
        }

        #region all private methods

        #region 定位单元格的位置

        /// <summary>
        /// 定位单元格的位置
        /// <remarks>单元格所在表格中的行列号，行列号从0开始.</remarks>
        /// </summary>
        /// <param name="doc">Aspose.Words对象</param>
        /// <param name="builder">Aspose.Words对象</param>
        /// <param name="cellMark">单元格书签名</param>
        /// <returns></returns>
        internal static CellLocation GetCellLocation(Aspose.Words.Document doc, DocumentBuilder builder, string cellMark)
        {
            // Moves the builder as a side effect; callers write through it only after a new
            // MoveToCell or MoveToBookmark.
            builder.MoveToBookmark(cellMark);

            CompositeNode parentCell = builder.CurrentParagraph.ParentNode;

            if (!(parentCell is Cell))
            {
                throw new InvalidCastException(string.Format("标签[{0}]未在单元格中！", cellMark));
            }

            //开始行列
            Cell cellTag = parentCell as Cell;
            Row rowTag = cellTag.ParentRow;
            Table tableTag = rowTag.ParentTable;

            int table = -1, row = -1, cell = -1;

            // The table index counts only Table nodes among the table's siblings, from 0, up to
            // and including the bookmark's table; other node types such as paragraphs are not
            // counted.
            foreach (Node tag in tableTag.ParentNode.ChildNodes)
            {
                if (tag is Table)
                {
                    table++;
                    if (tag == tableTag) break;
                }
            }
            // Row and column are zero-based positions in the table's Rows and in the row's Cells.
            row = tableTag.Rows.IndexOf(rowTag);
            cell = rowTag.Cells.IndexOf(cellTag);

            if (!(table >= 0 && row >= 0) || cell < 0)
            {
                throw new Exception(string.Format("获取单元格的位置错误！[{0}]", cellMark));
            }

            return new CellLocation
            {
                TableIndex = table,
                RowIndex = row,
                ColumnIndex = cell
            };
        }

        #endregion

        #region 转换成图片

        /// <summary>
        /// 将word转换为图像
        /// </summary>
        /// <param name="path">Word路径</param>
        public static List<Bitmap> WordToImage(string path)
        {
            // A missing file throws before Aspose tries to load it.
            if (!System.IO.File.Exists(path))
            {
                throw new System.IO.FileNotFoundException(path);
            }

            Aspose.Words.Document doc = new Aspose.Words.Document(path);
            return WordToImage(doc);
        }

        /// <summary>
        /// 实现Word文档按页转化成图像
        /// </summary>
        /// <param name="doc">Word文档</param>
        public static List<Bitmap> WordToImage(Aspose.Words.Document doc)
        {
            // Each page is rendered as a JPEG at 130 dpi, and the bitmap is tagged with the same
            // resolution.
            float resolution = 130f;
            Aspose.Words.Saving.ImageSaveOptions saveOptions = new Aspose.Words.Saving.ImageSaveOptions(Aspose.Words.SaveFormat.Jpeg)
            {
                Resolution = resolution,
                PrettyFormat = true,
                UseAntiAliasing = true,
                UseHighQualityRendering = true
            };

            List<Bitmap> images = new List<Bitmap>();

            for (int i = 0; i < doc.PageCount; i++)
            {
                // A new stream is used for each page and left open, because a Bitmap built from a
                // stream needs that stream for as long as the bitmap is used.
                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                // The same options object is reused, so only the page index changes on each pass.
                // The caller owns the returned bitmaps.
                saveOptions.PageIndex = i;
                doc.Save(stream, saveOptions);
                Bitmap bitmap = new Bitmap(stream);
                bitmap.SetResolution(resolution, resolution);
                images.Add(bitmap);
            }

            return images;
        }

        #endregion

        #endregion

    }
}
