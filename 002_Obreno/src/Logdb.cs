// Logdb モジュール
// create on 2018.7.30
//
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Collections.Generic;// List

using PortableDevices;

namespace Obreno
{
	/// <summary>
	/// Every field and every method except the empty constructor is static: one database file and
	/// one shared connection serve the whole process.
	/// </summary>
	class Logdb
	{
        /// <summary>
        /// Summary filled by GetInfo: the row count, the sum of the size column, a text naming the
        /// SQLite version and the file, and the file's length in bytes.
        /// </summary>
        public class Info
        {
            public Int64 records { get; set; }
            public Int64 size { get; set; }
            public string db { get; set; }
            public Int64 dbSize { get; set; }
        }

        /// <summary>
        /// One imported file as given to WriteToSkipDataBase. When wpd is true, filename,
        /// modified_time and size replace the name, time and length read from the file at from.
        /// </summary>
        public class RecordInfo
        {
            public string from;
            public string to;
            public string media_id;
            public string camera;
            public bool wpd;
            public DateTime modified_time;
            public int size;
            public string filename;

            public RecordInfo()
            {
            }
        }

        /// <summary>
        /// Cached path of the database file, filled on the first read of DbFileName.
        /// </summary>
        static private string m_dbFileName = "";
		//スキップデータベース記録
		private static SQLiteConnection m_connection;// skip db connection
		public static string DbFileName
		{
			get
			{
				if (String.IsNullOrEmpty(m_dbFileName))
				{
					// Built once; later reads return the cached path.
					m_dbFileName = WindowViewModel.CreateDatFileName("Picmvr_036_logTable.db");
				}
				return m_dbFileName;
			}
		}
		//将来のためのadd column処理
		public static void check()
		{
		}

		//データベースの作成
		public static void createDataBase()
		{
			// An existing file is left as it is, so the table and the index are created only
			// together with a new file.
			if (File.Exists(DbFileName))
			{
				//将来のためのadd column処理
				check();
			}
			else
			{
                using (var connection = new SQLiteConnection("Data Source=" + DbFileName))
			    {
				    connection.Open();
				    using (var command = connection.CreateCommand())
				    {
					    // date and import_date hold DateTime.Ticks in UTC, as written by
					    // WriteToSkipDataBase.
					    command.CommandText = "create table logTable(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, date INTEGER, size INTEGER, import_date INTEGER, import_name TEXT, media_id TEXT, camera TEXT);";
					    command.ExecuteNonQuery();
				    }
				    using( var command = connection.CreateCommand())
				    {
					    // CanSkip searches by name, which this index serves.
					    command.CommandText = "CREATE INDEX IF NOT EXISTS name_idx ON logTable (name)";
					    command.ExecuteNonQuery();
				    }
				    connection.Close();
			    }
            }
		}
        //スキップデータベースに記録する
        public static void WriteToSkipDataBase(List<RecordInfo> copiedFileList)
        {
            // Null or empty lists return before the database file is created or opened.
            if (copiedFileList == null) return;

            if (copiedFileList.Count == 0) return;

            createDataBase();
            // One UTC time is used for the whole batch, so every row written by this call has the
            // same import_date.
            DateTime cur_date = DateTime.UtcNow;

            int real_copied_count = 0;
            // Uses its own connection rather than m_connection, so it works whether or not Begin
            // was called. All inserts share one transaction, committed at the end.
            using (var connection = new SQLiteConnection("Data Source=" + DbFileName))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        foreach (var item in copiedFileList)
                        {
                            // Entries whose source file is missing are skipped without a row; this
                            // also holds when wpd is true.
                            if (File.Exists(item.from) == false)
                            {
                            }
                            else
                            {
                                // Entries with the media id "_Drop_" are never recorded.
                                if (item.media_id == "_Drop_")
                                {
                                    continue;
                                }

                                System.IO.FileInfo fi = new System.IO.FileInfo(item.from);
                                DateTime mod_date = fi.LastWriteTimeUtc;
                                long fi_length = fi.Length;
                                // The key is the upper-cased full path without its first three
                                // characters, the drive root. For example, "d:\DCIM\100\img_1.jpg"
                                // becomes "DCIM\100\IMG_1.JPG"; CanSkip(FileInfo) builds the same
                                // key.
                                string fi_name = fi.FullName.ToUpper().Substring(3);
                                // For device items the key is the bare upper-cased file name, and
                                // the time and size come from the device item, not from the copied
                                // file.
                                if (item.wpd == true)
                                {
                                    fi_name = item.filename.ToUpper();
                                    mod_date = item.modified_time;
                                    fi_length = item.size;
                                }

                                command.CommandText = "insert into logTable (name,date,size,import_date,import_name,media_id,camera) " +
                                                        "values(@name, @date, @size, @import_date, @import_name, @media_id, @camera)";
                                // The one command object is reused for each row, so the previous
                                // row's parameters must be cleared first.
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@name", fi_name);
                                command.Parameters.AddWithValue("@date", mod_date.Ticks);
                                command.Parameters.AddWithValue("@size", fi_length);
                                command.Parameters.AddWithValue("@import_date", cur_date.Ticks);
                                // Null to, media_id and camera values are stored as empty strings.
                                command.Parameters.AddWithValue("@import_name", item.to ?? "");
                                command.Parameters.AddWithValue("@media_id", item.media_id ?? "");
                                command.Parameters.AddWithValue("@camera", item.camera ?? "");
                                command.ExecuteNonQuery();
                                real_copied_count++;
                            }
                        }
                    }
                    transaction.Commit();
                }
                connection.Close();
            }
        }
        /// <summary>
        /// Checks a local file by the same key, last write time and length that WriteToSkipDataBase
        /// stores for non-device entries.
        /// </summary>
        public static bool CanSkip(System.IO.FileInfo fi)
        {
            string name = fi.FullName.ToUpper().Substring(3);
            return CanSkip(name, fi.LastWriteTimeUtc, fi.Length);
        }
        /// <summary>
        /// True when some row matches the name, the date ticks and the size exactly; a file with a
        /// new time or size is not skippable.
        /// </summary>
        public static bool CanSkip(string name, DateTime date, long length)
        {
            // If Begin was not called, or no database file existed when it ran, nothing is
            // skippable.
            if (m_connection == null) return false;

            // The name is upper-cased here too, so callers may pass it in any case.
            string local_name = name.ToUpper();
            using (var command = m_connection.CreateCommand())
            {
                command.CommandText = "select * from logTable WHERE name=@name AND date=@date AND size=@size;";
                command.Parameters.AddWithValue("@name", local_name);
                command.Parameters.AddWithValue("@date", date.Ticks);
                command.Parameters.AddWithValue("@size", length);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Removes the rows of one medium whose files are gone, or all of its rows when force is
        /// true. Returns the full paths of the removed rows, or an empty list when no connection is
        /// open.
        /// </summary>
        public static List<string> DeleteUnsedRecord(string mediaId, string driveLetter, bool force = false)
		{
            List<string> none_files = new List<string>();
            if (m_connection == null) return none_files;
            {
			    List<int> delete_list = new List<int>();
			    {
				    using (var command = m_connection.CreateCommand())
				    {
					    command.CommandText = "select * from logTable WHERE media_id=@media_id;";
					    // A null mediaId matches rows stored with an empty media_id.
					    command.Parameters.AddWithValue("@media_id", mediaId ?? "");
					    using (var reader = command.ExecuteReader())
					    {
						    while (reader.Read())
						    {
							    int skip_id;
							    // Rows whose id does not parse as int are left alone.
							    if ( int.TryParse(reader["id"].ToString(), out skip_id) )
							    {
								    // 記録ファイルが削除されているか
								    string fileName = driveLetter + reader["name"];
								    // Stored names lack the drive root, so driveLetter must supply
								    // it. For example, "E:\" plus "DCIM\IMG_1.JPG" gives
								    // "E:\DCIM\IMG_1.JPG".
								    if (force || (File.Exists(fileName) == false))
								    {
									    delete_list.Add(skip_id);
                                        none_files.Add(fileName);
                                    }
							    }
						    }
					    }
				    }
			    }

                // The ids are gathered first and deleted only after the reader is closed; with
                // nothing to delete, no transaction is opened.
                if (delete_list.Count == 0) return none_files;
				
                using (var transaction = m_connection.BeginTransaction())
				{
					using (var command = m_connection.CreateCommand())
					{
						foreach (var item in delete_list)
						{
							command.CommandText = "delete from logTable where id='" + item.ToString() + "';";
							command.ExecuteNonQuery();
						}
					}
					// All deletes commit together.
					transaction.Commit();
				}
				return none_files;
			}
        }
        
		//コネクションを開く
		public static void Begin()
		{
            // Begin does not create a missing database. m_connection stays null until
            // WriteToSkipDataBase or CreateRecordText has made the file and Begin is called again.
            if (File.Exists(DbFileName) == false)
            {
                m_connection = null;
                return;
            }

            // The file exists at this point, so this call only reaches check.
            createDataBase();
            m_connection = new SQLiteConnection("Data Source=" + DbFileName);
			m_connection.Open();
		}
		//コネクションのクローズ
		public static void End()
		{
			// Calling End without an open connection does nothing.
			if (m_connection == null)
			{
				return;
			}
			m_connection.Close();
			m_connection.Dispose();
			// Cleared so that later lookups see no connection.
			m_connection = null;
		}
        // 削除
        public static void Destroy()
        {
            // File.Delete raises no error for a missing file; other failures are shown in a
            // message box rather than thrown.
            try { File.Delete(DbFileName); }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("error " + e.Message);
            }
        }
        //情報取得
		public static Info GetInfo()
		{
			// Returns null rather than an empty Info when no connection is open.
			if (m_connection == null)
			{
                return null;
			}

            var info = new Info();
            //情報取得
            using (var command = m_connection.CreateCommand())
            {
                command.CommandText = "select * from logTable ;";
                long total_size = 0;
                int count = 0;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count++;
                        long fsize;
                        // Column 3 is size, by its position in the create statement. Values that
                        // do not parse as long are left out of the total.
                        if (long.TryParse(reader[3].ToString(), out fsize))
                        {
                            total_size += fsize;
                        }
                    }
                }
                info.records = count;
                info.size = total_size;
            }

            // m_dbFileName is already set here, because Begin, the only place that opens
            // m_connection, reads DbFileName.
            info.db = "SQLite" + m_connection.ServerVersion +
                        " " + m_dbFileName;

            var databaseInfo = new FileInfo(m_dbFileName);
            // This is the length of the database file on disk, not the sum of the recorded sizes.
            info.dbSize = databaseInfo.Length;

            return info;
        }

        /// <summary>
        /// Builds the RecordInfo for one picture; to is the first output file's name, or empty when
        /// there is none.
        /// </summary>
        public static RecordInfo getRecordInfo(PictureItemViewModel item,WpdItem wpd_item=null)
        {
            string new_name = "";
            if (item.OutputFileItems.Count > 0) new_name = item.OutputFileItems[0].Name;
            var local_camera = "";
            if (item.Camera != null) local_camera = item.Camera;
            // Without a device item, size, modified_time and filename are not read by
            // WriteToSkipDataBase, because wpd is false.
            if (wpd_item == null)
            {
                return new RecordInfo()
                {
                    from = item.FullFileName,
                    to = new_name,
                    media_id = item.MediaID,
                    camera = local_camera,
                    wpd = false,
                    size = 0,
                    modified_time = DateTime.MinValue,
                    filename = ""
                };
            }
            else
            {
                // With a device item, filename joins name and extension with a dot; for example,
                // "IMG_1" and "JPG" give "IMG_1.JPG".
                return new RecordInfo()
                {
                    from = item.FullFileName,
                    to = new_name,
                    media_id = item.MediaID,
                    camera = local_camera,
                    wpd = true,
                    size = wpd_item.Size,
                    modified_time = wpd_item.Date,
                    filename = wpd_item.FileName + "." + wpd_item.Extensiton
                };
            }
        }

        /// <summary>
        /// Identifies a medium by its total size and, when present, the UTC creation ticks of its
        /// DCIM folder. For example, 32000000000 bytes without DCIM gives "M_32000000000_"; no
        /// drive gives "_NULL".
        /// </summary>
        public static string GetMediaID(DriveInfo drv)
        {
            if (drv == null) return "_NULL";
            if (drv.Name.Length<=0) return "_NULL";
            string media_id = "M_" + drv.TotalSize.ToString() + "_";
            // RootDirectory already ends with a separator, such as "E:\", so this gives "E:\DCIM".
            string check_path = drv.RootDirectory + @"DCIM";
            if (Directory.Exists(check_path))
            {
                var dir_info = new DirectoryInfo(check_path);
                DateTime createTime = dir_info.CreationTimeUtc;
                media_id += createTime.Ticks.ToString();
            }

            return media_id;
        }
        public static string GetMediaID(string path)
        {
            if (String.IsNullOrEmpty(path)) return "_NULL";
            if (path.Length <= 0) return "_NULL";
            // Only the first character is used as the drive. For example, "E:\DCIM\a.jpg" gives
            // "e", while a path starting with "\" gives "_NULL".
            var drive_letter = path.Substring(0, 1).ToLower();
            if ((drive_letter[0] < 'a') || (drive_letter[0] > 'z'))
            {
                return "_NULL";
            }
            var drive_info = new DriveInfo(drive_letter);
            return GetMediaID(drive_info);
        }
	
		public Logdb()
		{
		}


        /// <summary>
        /// Writes every row of the table to path as one comma-separated UTF-8 line, replacing any
        /// existing file; it returns true or throws.
        /// </summary>
        public static bool CreateRecordText(string path)
        {
            using (var writer = new StreamWriter(path, false, System.Text.Encoding.UTF8))
            {
                // Creates an empty database if none exists, in which case the output is an empty
                // file.
                createDataBase();
                // Uses its own connection, independent of Begin and m_connection.
                using (var connection = new SQLiteConnection("Data Source=" + DbFileName))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "select * from logTable ;";
                        using (var reader = command.ExecuteReader())
                        {
                            // Column positions are looked up once, before the rows are read.
                            int colDate = reader.GetOrdinal("date");
                            int colImportDate = reader.GetOrdinal("import_date");

                            while (reader.Read())
                            {
                                // id,name,size,camera,date,import_date,import_name,media_id
                                string dateText = "";
                                string importDateText = "";
                                // If either value cannot be read as Int64, both texts stay empty,
                                // since they are assigned only after both conversions succeed.
                                try
                                {
                                    // Ticks are read as UTC and shown in local time as a long date
                                    // plus a long time.
                                    DateTime date = new System.DateTime(reader.GetInt64(colDate), System.DateTimeKind.Utc).ToLocalTime();
                                    DateTime iDate = new System.DateTime(reader.GetInt64(colImportDate), System.DateTimeKind.Utc).ToLocalTime();
                                    dateText = date.ToLongDateString()+" "+date.ToLongTimeString();
                                    importDateText = iDate.ToLongDateString() + " " + iDate.ToLongTimeString();
                                }
                                catch
                                {
                                    // ignored
                                }
                                writer.WriteLine(reader["id"] + "," +
                                                reader["name"] + "," +
                                                reader["size"] + "," +
                                                reader["camera"] + "," +
                                                dateText+ "," +
                                                importDateText + "," +
                                                reader["import_name"] + "," +
                                                reader["media_id"]
                                                );
                            }
                        }
                    }
                    connection.Close();
                }
                writer.Close();
            }
            return true;
        }
    }
}
