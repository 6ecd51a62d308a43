/*
 * Collects user action events and corrections, keeps a learning snapshot in a JSON file, and posts
 * batches of events to a server. Recorded actions go into a concurrent queue. SyncEventsAsync
 * takes up to one batch from that queue and posts it together with the current snapshot, either on
 * the timer or when the queue reaches the batch size. Each correction is appended to the snapshot
 * under _snapshotLock, the list is trimmed, straighten tolerance and preferred layer are
 * recomputed, and the snapshot is written to learning.json through a temp file. Configuration must
 * load before the timer is created, because the timer's interval comes from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RaldaRix.Models;

#pragma warning disable S1118
namespace RaldaRix.Services
{
    /// <summary>
    /// 学习管理器，管理用户行为学习和反馈
    /// </summary>
    public class LearningManager
    {
        private readonly string _apiBaseUrl;
        /// <summary>
        /// Shared by the event sync and the model-version check. Dispose releases it only after its
        /// final sync has finished.
        /// </summary>
        private readonly HttpClient _httpClient;
        // 并发队列，入队无需加锁
        private readonly ConcurrentQueue<LearningEvent> _eventQueue;
        /// <summary>
        /// Fires SyncEventsAsync repeatedly. The first due time and the period are both
        /// _syncIntervalMinutes.
        /// </summary>
        private readonly Timer _syncTimer;
        /// <summary>
        /// Stays null until a file is loaded or the first correction creates a snapshot, so every
        /// reader checks for null.
        /// </summary>
        private UserLearningSnapshot _currentSnapshot;
        /// <summary>
        /// The snapshot is first written to a ".tmp" file beside this path and then moved into
        /// place.
        /// </summary>
        private readonly string _learningPath;
        private readonly string _backupPath;
        /// <summary>
        /// Set once by Dispose. After that, the record and check methods return at once.
        /// </summary>
        private volatile bool _isDisposed = false; // volatile 保证跨线程可见性
        /// <summary>
        /// Guards replacing _currentSnapshot and every change to its Corrections and preferences.
        /// </summary>
        private readonly object _snapshotLock = new object();

        // 配置
        private int _syncIntervalMinutes = 5;
        /// <summary>
        /// Sets both the largest number of events per POST and the queue length that starts an
        /// early sync.
        /// </summary>
        private int _batchSize = 100;
        /// <summary>
        /// Once the list grows past this count, the oldest corrections are removed first.
        /// </summary>
        private int _maxCorrections = 1000;
        private double _preferenceDecayFactor = 0.95;
        /// <summary>
        /// A preference is recomputed only when at least this many matching corrections exist.
        /// </summary>
        private int _minCorrectionsForUpdate = 3;

        /// <summary>
        /// 模型更新事件
        /// </summary>
        public event Action<ModelVersionInfo> OnModelUpdateAvailable;

        /// <summary>
        /// 构造函数
        /// </summary>
        public LearningManager(string apiBaseUrl)
        {
            // Trimming trailing slashes keeps a single "/" between the base address and
            // "/learning/..." in request paths.
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            // A request that times out throws inside the sync and is swallowed there. Events
            // already taken from the queue for that batch are not put back.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _eventQueue = new ConcurrentQueue<LearningEvent>();

            // 初始化路径
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var baseDir = Path.Combine(appDataPath, "Lanretia");
            _learningPath = Path.Combine(baseDir, "learning.json");
            _backupPath = Path.Combine(baseDir, "backup");
            // CreateDirectory does nothing if the folder already exists. Creating it here lets the
            // later temp-file write find its folder.
            Directory.CreateDirectory(baseDir);
            Directory.CreateDirectory(_backupPath);

            // 加载配置
            LoadConfiguration();

            // 启动定时器
            _syncTimer = new Timer(async _ => await SyncEventsAsync(),
                                null, TimeSpan.FromMinutes(_syncIntervalMinutes), TimeSpan.FromMinutes(_syncIntervalMinutes));

            // 加载本地快照
            LoadSnapshot();
        }

        /// <summary>
        /// 记录用户操作事件
        /// </summary>
        public void RecordAction(string eventType, string userId, string sessionId, Dictionary<string, object> metadata = null)
        {
            // After Dispose, events are dropped rather than queued.
            if (_isDisposed) return;

            try
            {
                // ConcurrentQueue.Enqueue 线程安全，无需锁
                var action = new LearningEvent
                {
                    UserId = userId,
                    SessionId = sessionId,
                    EventType = eventType,
                    Timestamp = DateTime.UtcNow,
                    Metadata = metadata ?? new Dictionary<string, object>()
                };

                // The count is checked after enqueuing. With concurrent callers, several may see
                // the threshold and each start a sync, and each sync takes whatever is left.
                _eventQueue.Enqueue(action);

                // 检查是否需要立即同步
                if (_eventQueue.Count >= _batchSize)
                {
                    // The task is fire-and-forget. SyncEventsAsync catches its own exceptions, so
                    // the discarded task does not fault. For example, with a batch size of 100,
                    // the 100th queued event starts a sync that sends those 100.
                    _ = Task.Run(async () => await SyncEventsAsync());
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 记录用户修正；_currentSnapshot 的 Corrections 操作由 _snapshotLock 保护。
        /// </summary>
        public void RecordCorrection(string operationType, string correctionType,
            string originalValue, string correctedValue,
            string userId, string sessionId,
            Dictionary<string, object> context = null)
        {
            if (_isDisposed) return;

            try
            {
                // userId is not stored on the correction. It is only used to create a snapshot
                // when none exists and in the event recorded afterwards.
                var correction = new UserCorrection
                {
                    OperationType = operationType,
                    CorrectionType = correctionType,
                    OriginalValue = originalValue,
                    CorrectedValue = correctedValue,
                    SessionId = sessionId,
                    Context = context ?? new Dictionary<string, object>()
                };

                // _snapshotLock 保护 Corrections 的所有读写
                lock (_snapshotLock)
                {
                    if (_currentSnapshot == null)
                    {
                        _currentSnapshot = new UserLearningSnapshot { UserId = userId };
                    }

                    // New corrections are appended at the end, which keeps the list oldest-first
                    // for the trimming below.
                    _currentSnapshot.Corrections.Add(correction);

                    // 限制修正历史数量（同样在 _snapshotLock 保护下）
                    if (_currentSnapshot.Corrections.Count > _maxCorrections)
                    {
                        // Example: with a limit of 1000 and 1001 entries, RemoveRange(0, 1) drops
                        // the single oldest correction.
                        _currentSnapshot.Corrections.RemoveRange(0,
                            _currentSnapshot.Corrections.Count - _maxCorrections);
                    }

                    _currentSnapshot.UpdatedUtc = DateTime.UtcNow;

                    // 更新偏好设置
                    UpdatePreferencesFromCorrections();
                }

                // 异步保存快照（不在锁内）
                _ = Task.Run(async () => await SaveSnapshotAsync());

                // 记录学习事件
                RecordAction("correction", userId, sessionId, new Dictionary<string, object>
                {
                    ["operationType"] = operationType,
                    ["correctionType"] = correctionType,
                    ["originalValue"] = originalValue,
                    ["correctedValue"] = correctedValue,
                    ["context"] = context ?? new Dictionary<string, object>()
                });
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 记录图层使用
        /// </summary>
        public void RecordLayerUsage(string layer, string userId, string sessionId)
        {
            // Layer usage only goes into the event queue. It does not change the snapshot.
            RecordAction("layer_usage", userId, sessionId, new Dictionary<string, object>
            {
                ["layer"] = layer
            });
        }

        /// <summary>
        /// 记录操作
        /// </summary>
        public void RecordOperation(string operationType, string userId, string sessionId,
            Dictionary<string, object> metadata = null)
        {
            // The caller's metadata is combined with operationType through MergeWith before the
            // event is queued.
            RecordAction("operation", userId, sessionId, new Dictionary<string, object>
            {
                ["operationType"] = operationType
            }.MergeWith(metadata));
        }

        /// <summary>
        /// 获取当前快照（加锁保护，防止并发写入读到中间状态）
        /// </summary>
        public UserLearningSnapshot GetCurrentSnapshot()
        {
            // The lock only covers reading the reference. Callers receive the same object the
            // manager goes on changing, not a copy.
            lock (_snapshotLock)
            {
                return _currentSnapshot;
            }
        }

        /// <summary>
        /// 加载本地快照；文件损坏时备份并初始化空快照
        /// </summary>
        private void LoadSnapshot()
        {
            try
            {
                // When the file does not exist, _currentSnapshot stays null until a correction
                // creates one.
                if (File.Exists(_learningPath))
                {
                    var json = File.ReadAllText(_learningPath);
                    var snapshot = JsonConvert.DeserializeObject<UserLearningSnapshot>(json);
                    // A file that contains JSON null deserializes to null and also leaves the
                    // field unchanged.
                    if (snapshot != null)
                    {
                        lock (_snapshotLock)
                        {
                            _currentSnapshot = snapshot;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The unreadable file is copied aside before the next save can overwrite it.
                BackupCorruptedFile();
                _currentSnapshot = new UserLearningSnapshot(); // 初始化空快照
            }
        }

        /// <summary>
        /// 保存快照：锁内仅捕获引用，IO 序列化在锁外进行。
        /// </summary>
        private Task SaveSnapshotAsync()
        {
            try
            {
                UserLearningSnapshot snapshot;
                lock (_snapshotLock)
                {
                    // Before any snapshot exists there is nothing to write.
                    if (_currentSnapshot == null)
                    {
                        return Task.CompletedTask;
                    }
                    snapshot = _currentSnapshot;
                }

                // IO 在锁外
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                // Writing a temp file and then moving it means a failed write never leaves
                // learning.json half-written. The old file is deleted first because File.Move
                // without overwrite throws when the target exists.
                var tempFile = _learningPath + ".tmp";
                File.WriteAllText(tempFile, json);

                if (File.Exists(_learningPath))
                {
                    File.Delete(_learningPath);
                }
                File.Move(tempFile, _learningPath);
            }
            catch (Exception)
            {
                // 静默处理异常
            }
            // All the work runs synchronously. The Task return only lets callers start it with
            // Task.Run and await it.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 从修正历史更新偏好
        /// </summary>
        private void UpdatePreferencesFromCorrections()
        {
            // Called only from RecordCorrection while _snapshotLock is held.
            if (_currentSnapshot == null) return;

            // 分析 tolerance 修正（调直容差偏好）
            var toleranceCorrections = _currentSnapshot.Corrections
                .Where(c => c.CorrectionType == "tolerance" && c.OperationType == "vectorize")
                .ToList();

            // Example: with a minimum of 3 and values "0.2", "0.4" and "abc", only the two numbers
            // count, giving an average of 0.3, which the 0–1 clamp leaves unchanged. If no value
            // parses, DefaultIfEmpty keeps the current tolerance.
            if (toleranceCorrections.Count >= _minCorrectionsForUpdate)
            {
                // 简单平均修正值
                var avgTolerance = toleranceCorrections
                    .Where(c => double.TryParse(c.CorrectedValue, out _))
                    .Select(c => double.Parse(c.CorrectedValue))
                    .DefaultIfEmpty(_currentSnapshot.Preferences.StraightenTolerance)
                    .Average();

                _currentSnapshot.Preferences.StraightenTolerance = Math.Max(0, Math.Min(1, avgTolerance));
            }

            // 分析 layer 修正（图层偏好）
            var layerCorrections = _currentSnapshot.Corrections
                .Where(c => c.CorrectionType == "layer" && c.OperationType == "vectorize")
                .ToList();

            // Example: corrected layers "A", "B", "A" give counts A=2 and B=1, so "A" becomes the
            // preferred layer.
            if (layerCorrections.Count >= _minCorrectionsForUpdate)
            {
                // 找出最常用的修正图层
                var mostCommonLayer = layerCorrections
                    .GroupBy(c => c.CorrectedValue)
                    .ToDictionary(g => g.Key, g => g.Count())
                    .OrderByDescending(kvp => kvp.Value)
                    .First()
                    .Key;

                _currentSnapshot.Preferences.PreferredLayer = mostCommonLayer;
            }
        }

        /// <summary>
        /// 异步同步事件到服务器（ConcurrentQueue + TryDequeue，无需锁）
        /// </summary>
        private async Task SyncEventsAsync(bool final = false)
        {
            // The final sync of Dispose runs after _isDisposed is set.
            if ((_isDisposed && !final) || _eventQueue.IsEmpty) return;

            try
            {
                // 从并发队列按批次取出（每次最多 _batchSize 条）
                var eventsToSync = new List<LearningEvent>();
                // Takes at most _batchSize events. The rest wait for the next tick or the next
                // threshold trigger.
                while (eventsToSync.Count < _batchSize && _eventQueue.TryDequeue(out var item))
                {
                    eventsToSync.Add(item);
                }

                // Another sync may have emptied the queue between the IsEmpty check and this
                // point.
                if (eventsToSync.Count == 0) return;

                // Each POST carries the batch together with the whole current snapshot.
                var request = new
                {
                    events = eventsToSync,
                    snapshot = _currentSnapshot
                };

                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_apiBaseUrl}/learning/events", content);

                // On a non-success status the batch is not sent again.
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    // Reading through dynamic yields null when modelVersion is absent, so the
                    // check below skips the update.
                    var result = JsonConvert.DeserializeObject<dynamic>(responseBody);

                    // 更新模型版本
                    if (result?.modelVersion != null)
                    {
                        lock (_snapshotLock)
                        {
                            if (_currentSnapshot != null)
                            {
                                // The stored version is what CheckForModelUpdatesAsync compares
                                // the server's version against.
                                _currentSnapshot.ModelVersion = (string)result.modelVersion;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 检查模型更新
        /// </summary>
        public async Task CheckForModelUpdatesAsync()
        {
            if (_isDisposed) return;

            try
            {
                var response = await _httpClient.GetAsync($"{_apiBaseUrl}/learning/model-version");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var modelInfo = JsonConvert.DeserializeObject<ModelVersionInfo>(json);

                    if (modelInfo != null)
                    {
                        var currentVersion = _currentSnapshot?.ModelVersion;
                        // The event is also raised when no version is stored yet, because null
                        // differs from any non-null server version.
                        if (modelInfo.Version != currentVersion)
                        {
                            OnModelUpdateAvailable?.Invoke(modelInfo);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                // 从配置文件加载配置
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "LearningConfig.json");
                // Without the file, the field defaults declared above stay in effect.
                if (File.Exists(configPath))
                {
                    var configJson = File.ReadAllText(configPath);
                    var config = JsonConvert.DeserializeObject<dynamic>(configJson);
                    if (config?.learning != null)
                    {
                        // A key missing from the JSON reads as null through dynamic access, so the
                        // default after ?? applies.
                        _syncIntervalMinutes = config.learning.syncIntervalMinutes ?? 5;
                        _batchSize = config.learning.batchSize ?? 100;
                        _maxCorrections = config.learning.maxCorrections ?? 1000;
                        _preferenceDecayFactor = config.learning.preferenceDecayFactor ?? 0.95;
                        _minCorrectionsForUpdate = config.learning.minCorrectionsForUpdate ?? 3;
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 备份损坏文件
        /// </summary>
        private void BackupCorruptedFile()
        {
            try
            {
                if (File.Exists(_learningPath))
                {
                    // The name carries a UTC timestamp to the second. File.Copy without overwrite
                    // throws if that name already exists, and the catch absorbs the exception.
                    var backupFile = Path.Combine(_backupPath, $"learning_corrupted_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json");
                    File.Copy(_learningPath, backupFile);
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing.
            if (_isDisposed) return;

            // Set before the final sync so the record methods stop queuing. final: true lets that
            // sync run despite the flag.
            _isDisposed = true;
            // Disposing the timer first means no new ticks start alongside the final sync.
            _syncTimer?.Dispose();

            // 最后同步一次，之后再释放 HttpClient
            _ = Task.Run(async () =>
            {
                // The final sync sends at most one batch of _batchSize events.
                await SyncEventsAsync(final: true);
                // The client is released only after the final request has completed or failed.
                _httpClient?.Dispose();
            });
        }

        /// <summary>
        /// 获取当前使用的激活模型文件路径
        /// </summary>
        public static string GetActiveModelPath()
        {
            try
            {
                // Any exception turns into a null return, so callers must handle a null path.
                return ActiveModelProfileLoader.GetActiveModelFilePath();
            }
            catch
            {
                // 静默处理异常
            }
            return null;
        }
    }
}
#pragma warning restore S1118
