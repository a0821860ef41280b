/*
 * Handles the logger's files: a "key=value" settings file read and written line by line, CSV rows
 * appended to a file that gets a header row when it is first created, and a temp folder under the
 * system temp path where sample files are built before being moved to the output folder. The
 * temp-folder methods share the static TempFolderPath, which TempFolderCreate or TempFileCheck
 * must set before FileCreateFinish or TempFolderDelete rely on it. FileCreateFinish moves a
 * finished temp file under a numbered name from GetFileName and marks it read-only, so each move
 * goes to a name not yet in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace e_Logger
{
    /// <summary>
    /// 汎用ファイル管理クラス
    /// </summary>
    public class FileManager
    {
        // Tempフォルダ名
        private const string TEMP_FOLDER_NAME = "P013_Temp";

        // Tempフォルダのパス
        public static string TempFolderPath = "";

        public FileManager()
        {
        }

        // 設定ファイル読込（"項目=値" の値部分を取得する）
        public bool Read_SettingFile(string strPath, string strFilename, out List<string> FileData)
        {
            // Stays false when the file is missing; FileData is then still set, to an empty list,
            // so callers must check the return value rather than null.
            bool ReadFlag = false;
            string FullPath = strPath + "\\" + strFilename;
            List<string> DataList = new List<string>();

            if (File.Exists(FullPath))
            {
                ReadFlag = true;
                // Reading and writing both use Encoding.Default, so a file written by
                // Write_SettingFile reads back with the same encoding.
                StreamReader sr = new StreamReader(FullPath, Encoding.Default);
                while (sr.Peek() != -1)
                {
                    string Line = sr.ReadLine();
                    // Only the text between the first and second '=' is kept: "Port=COM3" gives
                    // "COM3", "a=b=c" gives "b". One value is added per line, so list positions
                    // follow line order.
                    string[] Item = Line.Split('=');
                    try
                    {
                        // A line with no '=' has no Item[1]; the index exception lands in the
                        // catch and the line becomes "".
                        DataList.Add(Item[1]);
                    }
                    catch
                    {
                        // 値が無い場合は空文字
                        DataList.Add("");
                    }
                }
                sr.Close();
            }
            else
            {
                ReadFlag = false;
            }

            FileData = DataList;
            return ReadFlag;
        }

        // 設定ファイル書込
        public void Write_SettingFile(string strPath, string strFilename, List<string> WriteData)
        {
            string FullPath = strPath + "\\" + strFilename;
            try
            {
                // Append is false, so the whole file is replaced; any exception is swallowed and
                // the caller gets no sign of a failed write.
                StreamWriter sw = new StreamWriter(FullPath, false, Encoding.Default);
                for (int i = 0; i < WriteData.Count; i++)
                {
                    sw.WriteLine(WriteData[i]);
                }
                sw.Close();
            }
            catch { }
        }

        // CSVへ1行追記（新規ファイルの場合は項目名を先頭に書き込む）
        public static void Write_CSV(string strPath, string strFilename, string[] ItemName, string[] WriteData)
        {
            string FullPath = strPath + "\\" + strFilename;
            // The column count comes from WriteData, so ItemName must have at least as many
            // entries for the header loop.
            int Count = WriteData.Length;
            string Line = "";
            bool NewFileFlag = false;

            // Checked before the writer opens, because opening in append mode creates the file and
            // it would then always look existing.
            if (!File.Exists(FullPath))
            {
                NewFileFlag = true;
            }

            StreamWriter sw = new StreamWriter(FullPath, true, Encoding.Default);
            if (NewFileFlag)
            {
                // 項目名
                for (int i = 0; i < Count; i++)
                {
                    // Every field, the last included, is followed by a comma, so the header reads
                    // "Time,V,A,Ohm,W,Output,".
                    Line = Line + ItemName[i] + ",";
                }
                sw.WriteLine(Line);
            }

            // データ
            Line = "";
            for (int i = 0; i < Count; i++)
            {
                Line = Line + WriteData[i] + ",";
            }
            sw.WriteLine(Line);
            sw.Close();
        }

        // ファイル削除（読み取り専用の場合は解除してから削除）
        public static void DeleteFile(string strFilePath)
        {
            FileInfo fi = new FileInfo(strFilePath);
            if (fi.Exists)
            {
                // Output files are left read-only by FileCreateFinish, and deleting a read-only
                // file fails, so the attribute is cleared first.
                if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    fi.Attributes = FileAttributes.Normal;
                }
            }
            fi.Delete();
        }

        // 前回残ったTempファイルを出力フォルダに移動させる
        public static void TempFileCheck(string strPath)
        {
            string TempPath = GetTempFolderPath();
            TempPath += "\\" + TEMP_FOLDER_NAME;

            if (Directory.Exists(TempPath))
            {
                // Set before the loop because FileCreateFinish builds each source path from
                // TempFolderPath.
                TempFolderPath = TempPath;
                string FileName = "";
                string[] Files = Directory.GetFiles(TempPath);
                foreach (string FilePath in Files)
                {
                    // The substring starts at the last backslash, so FileName keeps that separator
                    // at its front.
                    FileName = FilePath.Substring(FilePath.LastIndexOf("\\"));
                    // Each file still in the temp folder from an earlier run is moved to strPath
                    // with a numbered name.
                    FileCreateFinish(strPath, FileName);
                }
            }
        }

        // Tempフォルダ作成
        public static void TempFolderCreate()
        {
            string TempPath = GetTempFolderPath();
            TempPath += "\\" + TEMP_FOLDER_NAME;
            if (!Directory.Exists(TempPath))
            {
                Directory.CreateDirectory(TempPath);
            }
            // Assigned whether or not the folder already existed, so later moves and the final
            // delete point here.
            TempFolderPath = TempPath;
        }

        // Tempフォルダ削除
        public static void TempFolderDelete()
        {
            // While TempFolderPath is still "" nothing is deleted; the delete is recursive and any
            // error, such as a file still open, is ignored.
            if (Directory.Exists(TempFolderPath))
            {
                try
                {
                    Directory.Delete(TempFolderPath, true);
                }
                catch { }
            }
        }

        // システムのTempフォルダ取得
        private static string GetTempFolderPath()
        {
            string TempPath = Path.GetTempPath();
            if (!Directory.Exists(TempPath))
            {
                try
                {
                    Directory.CreateDirectory(TempPath);
                }
                catch
                {
                    // If the system temp path cannot be created, the root of drive C is used as
                    // the base instead.
                    TempPath = "C:\\";
                }
            }
            return TempPath;
        }

        // Tempファイルを出力フォルダへ移動し、読み取り専用にする
        public static void FileCreateFinish(string strPath, string strFileName)
        {
            string TempFilePath = TempFolderPath + "\\" + strFileName;
            // Clears read-only and other attributes so the move is not refused.
            File.SetAttributes(TempFilePath, FileAttributes.Normal);

            // Even the first output gets a suffix, so a file never appears under its bare temp
            // name.
            string NewFileName = GetFileName(strPath, strFileName);
            string NewFilePath = strPath + "\\" + NewFileName;
            File.Move(TempFilePath, NewFilePath);
            File.SetAttributes(NewFilePath, FileAttributes.ReadOnly);
        }

        // ファイル名の重複チェック（"-ID" を付与した未使用のファイル名を返す）
        public static string GetFileName(string strPath, string strFileName)
        {
            string NewFileName = "";
            string FullPath = "";
            for (int ID = 1; ID < 99999; ID++)
            {
                // Assumes a four-character extension including the dot, e.g. ".csv"; the last four
                // characters are cut off and added back after the suffix.
                NewFileName = strFileName.Substring(0, strFileName.Length - 4);
                // "#00" gives at least two digits: 1 becomes "01", 123 stays "123", so "data.csv"
                // becomes "data-01.csv", then "data-02.csv" if that one exists.
                NewFileName = NewFileName + "-" + ID.ToString("#00");
                NewFileName += strFileName.Substring(strFileName.Length - 4);

                // ファイルの存在確認
                FullPath = strPath + "\\" + NewFileName;
                // Stops at the first free name; if IDs 1 to 99998 are all taken, the "-99998" name
                // is returned anyway.
                if (!File.Exists(FullPath)) { break; }
            }
            return NewFileName;
        }
    }
}
