// Stand-in for the BITS COM interop (Background Intelligent Transfer Service), which exists on
// Windows only: the members BackgroundTransfer calls. The job queue lives on disk, one file a job,
// so a job that one run starts is found by the next; Resume transfers synchronously.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;

namespace WindowsBits
{
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD,
        BG_JOB_TYPE_UPLOAD,
        BG_JOB_TYPE_UPLOAD_REPLY
    }

    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED,
        BG_JOB_STATE_CONNECTING,
        BG_JOB_STATE_TRANSFERRING,
        BG_JOB_STATE_SUSPENDED,
        BG_JOB_STATE_ERROR,
        BG_JOB_STATE_TRANSIENT_ERROR,
        BG_JOB_STATE_TRANSFERRED,
        BG_JOB_STATE_ACKNOWLEDGED,
        BG_JOB_STATE_CANCELLED
    }

    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND,
        BG_JOB_PRIORITY_HIGH,
        BG_JOB_PRIORITY_NORMAL,
        BG_JOB_PRIORITY_LOW
    }

    public struct GUID
    {
        public Guid Value;
    }

    public interface BackgroundCopyManager5_0
    {
        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
        void CreateJob(string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob);
    }

    public interface IEnumBackgroundCopyJobs
    {
        void GetCount(out uint puCount);
        void Next(uint celt, out IBackgroundCopyJob rgelt, ref uint pceltFetched);
    }

    public interface IBackgroundCopyJob
    {
        void GetDisplayName(out string pVal);
        void GetType(out BG_JOB_TYPE pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetError(out IBackgroundCopyError ppError);
        void Cancel();
        void SetPriority(BG_JOB_PRIORITY Val);
        void AddFile(string RemoteUrl, string LocalName);
        void SetDescription(string Val);
        void GetDescription(out string pVal);
        void Resume();
        void Complete();
        void EnumFiles(out IEnumBackgroundCopyFiles pEnum);
    }

    public interface IBackgroundCopyError
    {
        void GetErrorDescription(uint LanguageId, out string pErrorDescription);
    }

    public interface IEnumBackgroundCopyFiles
    {
        void Next(uint celt, out IBackgroundCopyFile rgelt, ref uint pceltFetched);
    }

    public interface IBackgroundCopyFile
    {
        void GetLocalName(out string pVal);
    }

    public class BackgroundCopyManager5_0Class : BackgroundCopyManager5_0
    {
        internal static string QueueFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsBits");

        /// <summary>
        /// dwFlags is ignored: every job file in the queue folder is listed, whichever user made
        /// it, whereas BITS lists only the caller's jobs unless asked for all users.
        /// </summary>
        public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
        {
            var jobs = Directory.Exists(QueueFolder)
                ? Directory.GetFiles(QueueFolder, "*.job").Select(BackgroundCopyJob.Load).Where(j => j != null).ToList()
                : new List<BackgroundCopyJob>();
            ppEnum = new Enumerator(jobs);
        }

        /// <summary>
        /// Type is stored but has no effect: Resume always downloads with GET, where BITS would
        /// upload for the upload job types.
        /// </summary>
        public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob)
        {
            // BITS creates a job suspended: nothing transfers until Resume.
            var job = new BackgroundCopyJob { Id = Guid.NewGuid(), DisplayName = DisplayName, Type = Type, State = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED };
            job.Save();
            pJobId = new GUID { Value = job.Id };
            ppJob = job;
        }
    }

    internal class Enumerator : IEnumBackgroundCopyJobs, IEnumBackgroundCopyFiles
    {
        private readonly IReadOnlyList<object> _items;
        private int _next;

        public Enumerator(IReadOnlyList<object> items)
        {
            _items = items;
        }

        public void GetCount(out uint puCount) => puCount = (uint)_items.Count;

        public void Next(uint celt, out IBackgroundCopyJob rgelt, ref uint pceltFetched)
        {
            rgelt = (IBackgroundCopyJob)Next(ref pceltFetched);
        }

        public void Next(uint celt, out IBackgroundCopyFile rgelt, ref uint pceltFetched)
        {
            rgelt = (IBackgroundCopyFile)Next(ref pceltFetched);
        }

        /// <summary>
        /// celt is ignored, and at most one item is fetched per call, whereas BITS fetches up to
        /// celt items.
        /// </summary>
        private object Next(ref uint fetched)
        {
            fetched = _next < _items.Count ? 1u : 0u;
            return _next < _items.Count ? _items[_next++] : null;
        }
    }

    internal class BackgroundCopyFile : IBackgroundCopyFile
    {
        public string RemoteUrl { get; set; }
        public string LocalName { get; set; }

        /// <summary>
        /// BITS keeps the transferred data under a temporary name until the job is completed.
        /// </summary>
        [JsonIgnore]
        public string TemporaryName => LocalName + ".bits";

        public void GetLocalName(out string pVal) => pVal = LocalName;
    }

    internal class BackgroundCopyError : IBackgroundCopyError
    {
        private readonly string _description;

        public BackgroundCopyError(string description)
        {
            _description = description;
        }

        /// <summary>
        /// LanguageId is ignored; BITS uses it to choose the language of the description.
        /// </summary>
        public void GetErrorDescription(uint LanguageId, out string pErrorDescription) => pErrorDescription = _description;
    }

    internal class BackgroundCopyJob : IBackgroundCopyJob
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public BG_JOB_TYPE Type { get; set; }
        public BG_JOB_STATE State { get; set; }
        public BG_JOB_PRIORITY Priority { get; set; } = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
        public string Description { get; set; } = "";
        public string Error { get; set; }
        public List<BackgroundCopyFile> Files { get; set; } = new List<BackgroundCopyFile>();

        private string FilePath => Path.Combine(BackgroundCopyManager5_0Class.QueueFolder, Id + ".job");

        /// <summary>
        /// A job file that another process is replacing at that moment reads as no job.
        /// </summary>
        internal static BackgroundCopyJob Load(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<BackgroundCopyJob>(File.ReadAllText(path));
            }
            catch (IOException)
            {
                return null;
            }
        }

        internal void Save()
        {
            Directory.CreateDirectory(BackgroundCopyManager5_0Class.QueueFolder);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(this));
            if (File.Exists(FilePath))
                File.Replace(temporary, FilePath, null);
            else
                File.Move(temporary, FilePath);
        }

        private void Leave(BG_JOB_STATE finalState)
        {
            State = finalState;
            File.Delete(FilePath);
        }

        private void RequireState(params BG_JOB_STATE[] states)
        {
            if (!states.Contains(State))
                throw new InvalidOperationException($"The requested action is not allowed in the job state {State}");
        }

        public void GetDisplayName(out string pVal) => pVal = DisplayName;
        public void GetType(out BG_JOB_TYPE pVal) => pVal = Type;
        public void GetState(out BG_JOB_STATE pVal) => pVal = State;
        public void GetDescription(out string pVal) => pVal = Description;
        public void EnumFiles(out IEnumBackgroundCopyFiles pEnum) => pEnum = new Enumerator(Files);

        /// <summary>
        /// Outside the two error states this gives null, while BITS fails the call with
        /// BG_E_ERROR_INFORMATION_UNAVAILABLE, which interop raises as an exception.
        /// </summary>
        public void GetError(out IBackgroundCopyError ppError)
        {
            ppError = State == BG_JOB_STATE.BG_JOB_STATE_ERROR || State == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR
                ? new BackgroundCopyError(Error)
                : null;
        }

        /// <summary>
        /// The priority is only saved; nothing here schedules by it, unlike BITS, which orders jobs
        /// by priority.
        /// </summary>
        public void SetPriority(BG_JOB_PRIORITY Val)
        {
            Priority = Val;
            Save();
        }

        public void SetDescription(string Val)
        {
            Description = Val;
            Save();
        }

        public void AddFile(string RemoteUrl, string LocalName)
        {
            Files.Add(new BackgroundCopyFile { RemoteUrl = RemoteUrl, LocalName = LocalName });
            Save();
        }

        /// <summary>
        /// Transfers every file, then ends TRANSFERRED; ERROR when the server answers with an
        /// error, TRANSIENT_ERROR when it can't be reached (BITS would retry later).
        /// </summary>
        public void Resume()
        {
            RequireState(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED, BG_JOB_STATE.BG_JOB_STATE_ERROR, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR);
            State = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
            Save();
            try
            {
                using (var client = new HttpClient())
                {
                    foreach (var file in Files)
                    {
                        using (var response = client.GetAsync(file.RemoteUrl, HttpCompletionOption.ResponseHeadersRead).Result)
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                State = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                                Error = $"HTTP status {(int)response.StatusCode}: {response.ReasonPhrase} ({file.RemoteUrl})";
                                Save();
                                return;
                            }
                            using (var output = File.Create(file.TemporaryName))
                            {
                                response.Content.ReadAsStreamAsync().Result.CopyTo(output);
                            }
                        }
                    }
                }
                State = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
            }
            catch (Exception e)
            {
                State = BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR;
                Error = e.GetBaseException().Message;
            }
            Save();
        }

        public void Complete()
        {
            RequireState(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
            foreach (var file in Files)
            {
                File.Delete(file.LocalName);
                File.Move(file.TemporaryName, file.LocalName);
            }
            Leave(BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED);
        }

        public void Cancel()
        {
            RequireState(BG_JOB_STATE.BG_JOB_STATE_QUEUED, BG_JOB_STATE.BG_JOB_STATE_CONNECTING, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING,
                BG_JOB_STATE.BG_JOB_STATE_SUSPENDED, BG_JOB_STATE.BG_JOB_STATE_ERROR, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
            foreach (var file in Files)
            {
                File.Delete(file.TemporaryName);
            }
            Leave(BG_JOB_STATE.BG_JOB_STATE_CANCELLED);
        }
    }
}
