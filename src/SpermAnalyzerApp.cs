/*
 * Runs a Nancy web app that, at startup, creates the SQLite tables and default settings and then
 * watches one tab-separated data file, importing its rows as Case records. The bootstrapper calls
 * Config.Seed before it creates the single Collector, because the Collector reads the data path
 * and column names from Setting.Instance. Collector reads the file's header once to map column
 * names to positions in Setting.DataMapping. On each qualifying file change it reads from the last
 * stored record number to the end, saves each row keyed by its index field, and stores the last
 * index. File events arrive on watcher threads and each import runs as a task, so imports can
 * overlap on the shared Setting state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ServiceStack.OrmLite;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.TinyIoc;
using FluentScheduler;

using SpermAnalyzerApp.Models;

#region [   AppSettings   ]

namespace SpermAnalyzerApp {
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// The order matters: tables and settings come first, then scheduled tasks, then the
        /// collector, which may import the existing file in its constructor before Start turns on
        /// file events.
        /// </summary>
        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            DiagnosticsHook.Disable(pipelines);
            // Seed must run before Collector.Create, since Create reads Setting.Instance.DataPath,
            // which Seed passes to Setting.Instance.Initialize.
            Config.Seed();

            TaskManager.Initialize(new Tasks.TaskRegistry());
            TaskManager.Start();

            Collector.Create(Setting.Instance.DataPath);
            Collector.Instance.Start();
        }

        protected override void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
            base.ConfigureRequestContainer(container, context);
            // Registered in the request container, so each request resolves its own UserMapper for
            // forms authentication.
            container.Register<IUserMapper, UserMapper>();
        }

        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            // Unauthenticated requests are redirected to ~/login, with the page they asked for
            // passed in the query key "r".
            var formsAuthConfiguration = new FormsAuthenticationConfiguration
            {
                RedirectUrl = "~/login",
                RedirectQuerystringKey = "r",
                UserMapper = container.Resolve<IUserMapper>()
            };

            FormsAuthentication.Enable(pipelines, formsAuthConfiguration);
        }
    }

    public class Config
    {
        /// <summary>
        /// Read once, when Config is first used; a missing "sqlite" entry throws there and makes
        /// Config unusable.
        /// </summary>
        static string SqliteConnectionString = ConfigurationManager.ConnectionStrings["sqlite"].ConnectionString;
        static readonly OrmLiteConnectionFactory factory = 
            new OrmLiteConnectionFactory(
                SqliteConnectionString,
                SqliteDialect.Provider);

        /// <summary>
        /// A non-empty key opens a named connection registered on the factory; null or empty opens
        /// the default SQLite connection.
        /// </summary>
        public static IDbConnection OpenDbConnection(string connectionKey = null)
        {

            if (!String.IsNullOrEmpty(connectionKey))
                return factory.OpenDbConnection(connectionKey);

            return factory.OpenDbConnection();
        }

        public static void Seed()
        {
            using (var db = OpenDbConnection())
            {
                // With false, tables that already exist keep their rows, so Seed can run on every
                // start.
                var overwriteTables = false;

                db.CreateTable<Setting>(overwriteTables);
                db.CreateTable<Case>(overwriteTables);
                db.CreateTable<Option>(overwriteTables);
                db.CreateTable<User>(overwriteTables);

                // DataIndexKey names the header column that identifies a row. The keys below are
                // header names that UpdateMapping looks for in the data file's first line.
                Setting.Instance.Initialize(new Setting
                {
                    DataPath = ConfigurationManager.AppSettings["DataPath"] ?? "e:\\HUMAN.DBS",
                    DataIndexKey = "SERIAL_NUMBER",
                    DataMappingKeys = new Dictionary<string, Type>
                    {   
                        // lab's data
                        {"SERIAL_NUMBER", typeof(string)},
                        {"DATE", typeof(string)},
                        {"TIME", typeof(string)},
                        {"ID", typeof(string)},   
                        {"NAME", typeof(string)},      
                        {"VOLUME", typeof(double)},
                        {"DILUTION", typeof(double)},
                        {"TOTAL_COUNT", typeof(int)},
                        {"TOTAL_PCT", typeof(double)},
                        {"TOTAL_CONC", typeof(double)},
                        {"TOTAL_SAMPLE", typeof(double)},
                        {"MOTILE_WHO_COUNT", typeof(int)},
                        {"MOTILE_WHO_PCT", typeof(double)},
                        {"MOTILE_WHO_CONC", typeof(double)},
                        {"MOTILE_WHO_SAMPLE", typeof(double)},
                        {"SLOW_COUNT", typeof(int)},
                        {"SLOW_PCT", typeof(double)},
                        {"SLOW_CONC", typeof(double)},
                        {"SLOW_SAMPLE", typeof(double)},
                        {"MOTILE_COUNT", typeof(int)},
                        {"MOTILE_PCT", typeof(double)},
                        {"MOTILE_CONC", typeof(double)},
                        {"MOTILE_SAMPLE", typeof(double)},
                        {"STATIC_COUNT", typeof(int)},
                        {"STATIC_PCT", typeof(double)},
                        {"STATIC_CONC", typeof(double)},
                        {"STATIC_SAMPLE", typeof(double)},

                        {"RAPID_COUNT", typeof(int)},
                        {"RAPID_PCT", typeof(double)},
                        {"RAPID_CONC", typeof(double)},
                        {"RAPID_SAMPLE", typeof(double)},

                        {"MEDIUM_COUNT", typeof(int)},
                        {"MEDIUM_PCT", typeof(double)},
                        {"MEDIUM_CONC", typeof(double)},
                        {"MEDIUM_SAMPLE", typeof(double)},

                        {"VCL", typeof(double)},
                        {"LIN", typeof(double)},
                        {"ELONGATION", typeof(double)},
                        {"VSL", typeof(double)},
                        {"ALH", typeof(double)},
                        {"SIZE", typeof(double)},
                        {"VAP", typeof(double)},
                        {"BCF", typeof(double)},
                        {"STR", typeof(double)},


                    }
                });

                // The default admin is inserted only when no user with that name exists.
                if (db.Single<User>(x => x.Username == "admin") == null)
                {
                    db.Insert(new User
                    {
                        Username = "admin",
                        Password = UserMapper.HashPassword("123456"),
                        IsSuper = true,
                    });
                }

                // Passwords stored in plain text by earlier versions are hashed once.
                foreach (var user in db.Select<User>().Where(x => x.Password != null && !UserMapper.IsHashed(x.Password)))
                {
                    user.Password = UserMapper.HashPassword(user.Password);
                    db.Update(user);
                }
            }
        }
    }
}
#endregion

namespace SpermAnalyzerApp
{    
    #region   [   Collector   ]

    /// <summary>
    /// One shared instance drives the static watcher and the import; Create, then Start, and Update
    /// when the path setting changes.
    /// </summary>
    public class Collector
    {
        public static Collector Instance;
        /// <summary>
        /// Static, so every Collector and every Update works on this one watcher.
        /// </summary>
        public static FileSystemWatcher DataWatcher = new FileSystemWatcher();

        #region   [   public   ]

        /// <summary>
        /// Only the first call builds the collector; later calls with another path are ignored, and
        /// Update is the way to move the watcher.
        /// </summary>
        public static void Create(string dataPath)
        {
            if (Instance == null)
                Instance = new Collector(dataPath);
        }

        public Collector(string dataPath)
        {
            if (String.IsNullOrEmpty(dataPath))
                throw new ArgumentNullException("dataPath", "记录数据文件路径不能为空！");

            // CreateDirectory does nothing when the directory exists; the watcher's Path setter
            // throws for a directory that does not exist.
            if (!File.Exists(Path.GetDirectoryName(dataPath)))
                Directory.CreateDirectory(Path.GetDirectoryName(dataPath));

            DataWatcher.Path = Path.GetDirectoryName(dataPath);
            DataWatcher.Filter = Path.GetFileName(dataPath);
            // Only write-time changes raise Changed; DataBaseWatcherHandle filters out repeat
            // events.
            DataWatcher.NotifyFilter = NotifyFilters.LastWrite;
            DataWatcher.IncludeSubdirectories = false;
            DataWatcher.InternalBufferSize = 16384;
            DataWatcher.Changed += new FileSystemEventHandler(DataBaseWatcherHandle);
            DataWatcher.Created += new FileSystemEventHandler(DataBaseWatcherHandle);

            // A file that is already present is mapped and imported at once rather than waiting
            // for its next write.
            if (File.Exists(dataPath))
            {                
                UpdateMapping(dataPath);
                CollectRecord(dataPath);
            }
        }

        /// <summary>
        /// Moves ID, NAME, DATE and TIME into Case fields and drops NAME, DATE and TIME from the
        /// row. DATE is read day first, so the text must match "dd/MM/yyyy HH:mm:ss" or ParseExact
        /// throws.
        /// </summary>
        void Process(SpermAnalyzerApp.Models.Case data)
        {
            data.ReportID         = data.DiagnosticData["ID"];
            data.PatientName      = data.DiagnosticData["NAME"];
            data.DiagnosticData.Remove("NAME");

            data.ReportDate       = DateTime.ParseExact(data.DiagnosticData["DATE"] + " " + data.DiagnosticData["TIME"], "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            data.DiagnosticData.Remove("DATE");
            data.DiagnosticData.Remove("TIME");
        }
        
        // Read 
        public void CollectRecord(string dataPath)
        {
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            using (FileStream fs = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fs, System.Text.Encoding.UTF8))
                {
                    Setting _setting = Setting.Instance;

                    var indexKey = _setting.DataIndexKey;

                    // 跳过数据字段行
                    streamReader.ReadLine();

                    // 跳过已经读过的记录
                    string record = null;

                    while (!streamReader.EndOfStream)
                    {
                        var line = streamReader.ReadLine();
                        // Record numbers compare as numbers, so "007" is 7 and "9" comes before
                        // "10". A first field that is not a non-negative integer throws here.
                        var recordIndex = Convert.ToUInt64(getRecordIndexValue(line));

                        // Only the first line whose index is at or above the stored last index is
                        // kept; earlier lines were imported already. When no last index is stored,
                        // the very first data line is taken.
                        if (string.IsNullOrEmpty(_setting.DataIndexLastValue) || recordIndex >= Convert.ToUInt64(_setting.DataIndexLastValue))
                        {
                            record = line;
                            break;
                        }
                    }

                    // Returns when no line is at or above the stored last index.
                    if (string.IsNullOrEmpty(record))
                        return;

                    // 当前文档中最新的未读记录
                    List<Dictionary<string, dynamic>> collection = new List<Dictionary<string, dynamic>>();
                    
                    // Each pass maps the line read on the previous pass and then reads the next,
                    // until the final line of the file has been added to the collection.
                    while (record != null)
                    {
                        var diagnosticData = new Dictionary<string, dynamic>();
                        var valueList = SplitRecord(record);

                        // A position of -1 stores null; a position beyond the end of a short line
                        // throws.
                        Setting.DataMapping.ForEach((dataField, dataPos) => 
                        {
                            diagnosticData.Add(dataField, dataPos == -1 ? null : valueList[dataPos]);
                        });

                        // When a record number appears twice, the earlier row is dropped and the
                        // later one is added at the end, so the last line in the file wins.
                        var repeated = collection.FindLast(data => data[indexKey] == diagnosticData[indexKey]);
                        if (repeated != null)
                            collection.Remove(repeated);

                        collection.Add(diagnosticData);
                        record = streamReader.ReadLine();
                    }

                    using (var conn = Config.OpenDbConnection())
                    {
                        collection.ForEach(_data =>
                        {
                            string index = _data[indexKey] as string;

                            // Cases are matched on IndexKey, so a row seen again updates its Case
                            // instead of adding a second one.
                            Models.Case _case = conn.Single<Models.Case>(x => x.IndexKey == index);
                            _case = _case == null ? new Case() : _case;

                            _case.DiagnosticData = _data;
                            _case.IndexKey = _data[indexKey] as string;
                            
                            Process(_case);
                            conn.Save(_case);
                        });

                        // The stored value is the index of the file's final line. Because the next
                        // scan keeps the first line at or above it, that row is read again and
                        // updated in place. If a save fails partway, this line is not reached, and
                        // the next import redoes the whole range.
                        _setting.DataIndexLastValue = (collection.Last()[indexKey] as string);
                        conn.Save(_setting);
                    }
                };
            }
        }
        
        public Task CollectRecordAsync(string dataPath)
        {
            // Runs the import in a task so the watcher's event thread returns at once; errors end
            // up in the returned task.
            return TaskEx.Run(() =>
                CollectRecord(dataPath));
        }
        #endregion

        #region   [   private   ]

        /// <summary>
        /// Takes the text before the first tab, so "12\tA\tB" gives "12"; a line with no tab makes
        /// Substring throw.
        /// </summary>
        string getRecordIndexValue(string line)
        {
            return line.Substring(0, line.IndexOf(Convert.ToChar(0x09)));
        }

        string[] SplitRecord(string line)
        {
            // Empty fields are kept, so "a\t\tb" gives three values and positions stay aligned
            // with the header columns.
            return line.Split(Convert.ToChar(0x09));
        }
        #endregion

        #region   [   private update   ]

        /// <summary>
        /// Fills Setting.DataMapping with the column position of each configured key found in the
        /// header. It returns false when the file is missing or empty.
        /// </summary>
        bool UpdateMapping(string dataPath)
        {
            if (!File.Exists(dataPath))
                return false;

            string firstLine;

            using (var fileStream = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                {
                    if (fileStream.Length <= 0)
                        return false;

                    firstLine = streamReader.ReadLine();
                }
            }

            var fields = SplitRecord(firstLine);

            //映射关系表
            var dataMappingKeys = SpermAnalyzerApp.Models.Setting.Instance.DataMappingKeys;

            // Names must match exactly, and the first matching column wins. Returning from the
            // callback moves on to the next key, and keys absent from the header get no entry.
            dataMappingKeys.ForEach((dataKey, dataType) => 
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i] == dataKey)
                    {
                        SpermAnalyzerApp.Models.Setting.DataMapping.Add(dataKey, i);
                        return ;
                    }
                }
            });

            return true;
        }
        #endregion

        #region   [   public collector service   ]

        public void Start()
        {
            DataWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// 数据文件路径更改后重新监视
        /// </summary>
        public void Update()
        {
            // Events are off while the path and filter change, so nothing fires for a half-updated
            // watcher.
            Stop();

            string dataPath = SpermAnalyzerApp.Models.Setting.Instance.DataPath;

            // DataMapping is not rebuilt here; the handler rebuilds it only while it is empty, so
            // positions from the earlier file stay in use.
            if (!File.Exists(Path.GetDirectoryName(dataPath)))
                Directory.CreateDirectory(Path.GetDirectoryName(dataPath));

            DataWatcher.Path = Path.GetDirectoryName(dataPath);
            DataWatcher.Filter = Path.GetFileName(dataPath);

            Start();
        }

        public void Stop()
        {
            DataWatcher.EnableRaisingEvents = false;
        }

        private void DataBaseWatcherHandle(Object sender, FileSystemEventArgs e)
        {
            string path = e.FullPath;
            // Events for any other file are ignored; the path comparison ignores letter case.
            if (SpermAnalyzerApp.Models.Setting.Instance.DataPath.ToLower() != path.ToLower())
                return;

            DateTime lastWriteAt = SpermAnalyzerApp.Models.Setting.Instance.DataLastWriteAt;

            // Refresh FileInfomation
            FileInfo fileInfo = new FileInfo(path);
            fileInfo.Refresh();

            if (!fileInfo.Exists)
                return;

            // The mapping is built on the first event when the file did not exist at startup; an
            // empty file skips this event.
            if (SpermAnalyzerApp.Models.Setting.DataMapping.Count <= 0 && !UpdateMapping(path))
                return;

            // Collapses repeated events for one write. After an import for write time t, the
            // stored value is t+100 ms, so a later event proceeds only when the file's write time
            // passes t+200 ms. An event at t+150 ms is dropped.
            if (lastWriteAt.AddMilliseconds(100) < fileInfo.LastWriteTime)
            {
                // Saved before the import starts, so a failing import is not retried until the
                // file is written again.
                SpermAnalyzerApp.Models.Setting.Instance.DataLastWriteAt = fileInfo.LastWriteTime.AddMilliseconds(100);
                SpermAnalyzerApp.Models.Setting.Instance.Save();

                try 
                {
                    // The import runs on a worker thread, so its exceptions land in the returned
                    // task and are written to the error output there, not caught by this try block.
                    CollectRecordAsync(path).ContinueWith(t => Console.Error.WriteLine(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
                }
                catch
                {
                }
            }
        }
        #endregion
    }
    #endregion
}
