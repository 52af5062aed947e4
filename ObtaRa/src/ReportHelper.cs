/*
 * Fills a copied Word template from an object's public properties and saves the result as a PDF.
 * Tags are the names of the template's form fields and bookmarks. The prefix picks the binding:
 * "txt_" writes text, "date_" writes a formatted date, and "tab_" inserts DataTable rows through
 * WordUtils.AddDataToTable. Leftover markers are then removed, and the document is optionally
 * printed before saving. OutputLogData applies the license first and drives this with
 * LogReportData.
 */
namespace ObtaRa
{
    using System;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Aspose.Words;
    using Aspose.Words.Fields;
    using ObtaRa.Word;

    public class ReportHelper
    {

        /// <summary>
        /// 输出日志报表
        /// </summary>
        /// <param name="data">与word模板中间绑定的数据字段</param>
        /// <returns>生成的文件路径，出错时返回异常信息</returns>
        public static string OutputLogData(LogReportData data)
        {
            try
            {
                // 加载aspose授权
                License license = new License();
                // The license is set before GenerateWordReport opens any Document.
                license.SetLicense(new MemoryStream(Convert.FromBase64String("ASPOSE_LICENSE_BASE64_PLACEHOLDER")));
                var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogOutput.tpl");

                // The report is never printed on this path. Any exception's message is returned in
                // place of a file path.
                return GenerateWordReport(templatePath, data, false);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static string GenerateWordReport(string templatePath, object data, bool print, string printer = "", bool append = false)
        {
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException($"模板文件[{templatePath}]不存在,");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The template is copied to a temp file and opened from there, so the original file is
            // never modified.
            var templateFile = FileUtils.CopyFile(templatePath);
            Document doc = new Document(templateFile);
            DocumentBuilder builder = new DocumentBuilder(doc);
            //标签列表
            var tagList = new System.Collections.Generic.List<string>();
            foreach (FormField formField in doc.Range.FormFields)
            {
                tagList.Add(formField.Name);
            }
            foreach (Bookmark bookmark in doc.Range.Bookmarks)
            {
                // A bookmark sharing a form field's name is listed once.
                if (tagList.Contains(bookmark.Name)) continue;
                tagList.Add(bookmark.Name);
            }
            if (tagList.Count == 0)
            {
                throw new Exception("指定的模板文件错误，未找到数据绑定标签！");
            }

            #region 数据绑定

            if (append)
            {
                // In append mode only tags prefixed "s_" are kept, with the prefix stripped. Each
                // binding below adds "s_" back when it moves to a bookmark.
                tagList = tagList.Where(c => c.StartsWith("s_")).Select(s => s.Substring(2)).ToList();
            }

            var properties = data.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var field in properties)
            {
                var value = field.GetValue(data, null);
                // Properties that are null or render as empty text are skipped, and their tags are
                // left for cleanup.
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    continue;
                }
                else if ((field.PropertyType.IsArray && !field.PropertyType.FullName.Contains("System.Byte")) || field.PropertyType.FullName.Contains("System.Collections.Generic.List") || field.PropertyType.FullName.StartsWith("System.Data.DataTable"))//数组或者列表
                {
                    // Of the collection types, only DataTable is bound. Arrays and lists are
                    // skipped, and byte arrays fall through to the text branch.
                    var dataTable = value as DataTable;
                    if (dataTable == null)
                    {
                        //输出list或array非 predefined-types,不能解释，忽略
                        continue;
                    }
                    //模糊匹配
                    var matchNameFlag = $"tab_{field.Name}_";
                    //插入行标记
                    var insertPointFlag = $"tab_{field.Name}_R_";
                    //插入行列表
                    var insertTagList = tagList.Where(c => c.StartsWith(insertPointFlag));
                    if (insertTagList != null && insertTagList.Count() > 0)
                    {
                        foreach (var insertTag in insertTagList)
                        {
                            // insertTag : tab_name_R_M0,tab_name_R_L,...
                            if (string.IsNullOrEmpty(insertTag))
                            {
                                continue;
                            }
                            var moreFlg = "";
                            // The part counts here assume the property name has no underscore.
                            // "tab_LogData_R_X_M9" has five parts, so moreFlg is "M9" and only
                            // 4-part column tags ending in "_M9" apply. "tab_LogData_R_M0" has
                            // four parts, so 3-part column tags such as "tab_LogData_Time" apply.
                            // In both cases the insert tag itself is excluded by its part count.
                            if (insertTag.Split('_').Length > 4)
                            {
                                moreFlg = insertTag.Split('_')[4];
                            }
                            var tags = tagList.Where(c => c.StartsWith(matchNameFlag) && c.Split('_').Length.Equals(3));
                            if (!string.IsNullOrEmpty(moreFlg))
                            {
                                //M9_MORE
                                tags = tagList.Where(c => c.StartsWith(matchNameFlag) && c.Split('_').Length.Equals(4) && c.EndsWith($"_{moreFlg}"));
                            }
                            if (tags == null || tags.Count() == 0)
                            {
                                continue;
                            }
                            if (append)
                                WordUtils.AddDataToTable(doc, builder, $"s_{insertTag}", dataTable, tags.Select(c => $"s_{c}").ToList());
                            else
                                WordUtils.AddDataToTable(doc, builder, insertTag, dataTable, tags.ToList());
                        }

                    }
                    else
                    {
                        //输出list或array非 predefined-types,不能解释，忽略
                        continue;
                    }
                }
                else if (field.PropertyType.FullName.Contains("System.DateTime"))
                {
                    var flag = $"date_{field.Name}";
                    var tags = tagList.Where(c => c.Equals(flag) || c.StartsWith(flag + "_"));
                    if (tags == null || tags.Count().Equals(0))
                    {
                        continue;
                    }
                    else
                    {
                        foreach (var item in tags)
                        {
                            var strs = item.Split('_');
                            var range = 0;
                            string timeFormat = "0";
                            // The third part selects the format code. "date_Sign_5" gives 5, and
                            // "date_Sign_M12" drops its first two characters to give 2. A bare
                            // "date_Sign", or a code that is not a number, gives 0.
                            if (strs.Length > 2)
                            {
                                timeFormat = strs[2].ToUpper();
                                if (timeFormat.StartsWith("M") && timeFormat.Length > 2)
                                {
                                    timeFormat = timeFormat.Substring(2);
                                }
                            }
                            int.TryParse(timeFormat, out range);
                            var format = WordUtils.GetTimeFormat(range);
                            var date = (DateTime)value;
                            var val = date.ToString(format);
                            // DateTime.MaxValue prints as a blank year-month-day form in place of
                            // a real date.
                            if (date.Equals(DateTime.MaxValue))
                            {
                                val = "年    月    日";
                            }
                            builder.MoveToBookmark(append ? $"s_{item}" : item);
                            builder.Write(val);
                        }
                    }
                }
                else
                {
                    var flag = $"txt_{field.Name}";
                    // A prefix match also catches longer property names, such as txt_OutTimeX for
                    // OutTime. The checks below filter those out.
                    var tags = tagList.Where(c => c.StartsWith(flag));
                    if (tags == null || tags.Count().Equals(0))
                    {
                        continue;
                    }
                    else
                    {
                        foreach (var item in tags)
                        {
                            var strs = item.Split('_');
                            if (strs.Length > 2)
                            {
                                var moreFlg = strs[2].ToUpper();
                                // Suffixed text tags only bind to their own property and when the
                                // suffix starts with "M", as in txt_Name_M1.
                                if (!moreFlg.StartsWith("M") || strs[1] != field.Name)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // A tag without a suffix binds only when its name equals txt_ plus
                                // the property name exactly.
                                if (!item.Equals(flag))
                                {
                                    //模板字段无后缀，但是字段命名和绑定的数据属性不匹配，为了避免意外，忽略该属性
                                    continue;
                                }
                            }
                            builder.MoveToBookmark(append ? $"s_{item}" : item);
                            builder.Write(value.ToString());
                        }
                    }
                }
            }
            #endregion

            #region 清除模板中多余标签
            // In append mode the list holds stripped names, so these lookups use the names without
            // "s_".
            foreach (var key in tagList)
            {
                //单元格填充点、时间格式、表格插入点由于解释器不能识别和自定义规则，为避免混乱统一清除，如果不需要可以排除这些标签
                if (string.IsNullOrEmpty(key) || key.StartsWith("site_"))
                {
                    continue;
                }
                if (key.StartsWith("s_"))
                    continue;
                var formField = doc.Range.FormFields[key];
                if (formField != null)
                {
                    formField.Remove();
                }
                var bookMark = doc.Range.Bookmarks[key];
                if (bookMark != null)
                {
                    bookMark.Remove();
                }
            }
            #endregion

            if (print)
            {
                try
                {
                    // An empty printer name prints to the default printer.
                    if (string.IsNullOrEmpty(printer))
                    {
                        doc.Print();
                    }
                    else
                    {
                        doc.Print(printer);
                    }
                }
                catch (Exception ex)
                {
                    // A print failure is only shown to the user, and the PDF is still saved.
                    MessageBox.Show("打印文档出现异常," + ex.Message, "打印", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // The PDF goes to a new unique file in the Report folder, which ClearTempFile empties.
            var savePath = FileUtils.GetApplicationDataForldFile(".Pdf");
            doc.Save(savePath, SaveFormat.Pdf);
            return savePath;
        }
    }

    /// <summary>
    /// OutTime binds through "txt_OutTime" tags, and LogData fills tables through "tab_LogData_"
    /// tags.
    /// </summary>
    public class LogReportData
    {
        public string OutTime { get; set; }
        public DataTable LogData { get; set; }
    }
}
