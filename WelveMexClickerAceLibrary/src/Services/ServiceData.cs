using System;
using System.IO;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Library.Operations;

namespace WelveMex.ClickerAce.Library.Services
{
    /// <summary>
    /// The state of a plan registered with the Windows service.
    /// </summary>
    public enum ServiceStatus
    {
        [String("準備完了")]
        Ready,
        [String("待機中")]
        Waiting,
        [String("実行中")]
        Running,
        [String("停止")]
        Stopped,
        [String("エラー解除")]
        ErrorFree,
        [String("再実行")]
        ReRun,
        [String("無効")]
        Disabled,
    }

    /// <summary>
    /// A plan registered with the Windows service: the user's plan file, and its copy in the service's data folder.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ServiceData
    {
        /// <summary>
        /// The plan of baseData under a new name; a new entry when baseData is null.
        /// </summary>
        public ServiceData(string name, ServiceData baseData)
        {
            Name = name;
            UniqueId = baseData?.UniqueId ?? Guid.NewGuid();
            OriginalFileName = baseData?.OriginalFileName;
            FilePath = baseData?.FilePath;
            _plan = baseData?._plan;
        }

        /// <summary>
        /// Another plan file for the entry of baseData; a new entry when baseData is null.
        /// </summary>
        public ServiceData(string planFilePath, string name, ServiceData baseData)
        {
            Name = name;
            UniqueId = baseData?.UniqueId ?? Guid.NewGuid();
            OriginalFileName = planFilePath;
            FilePath = planFilePath;
        }

        [DataMember]
        public Guid UniqueId { get; private set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The user's plan file.
        /// </summary>
        [DataMember]
        public string OriginalFileName { get; private set; }

        /// <summary>
        /// The copy of the plan that the service plays; the user's plan file until it is copied.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string FilePath { get; private set; }

        [DataMember]
        public ServiceStatus Status { get; set; }

        [DataMember]
        public DateTime LastUpdateDateTime { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? LastStartDateTime { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? LastStopDateTime { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The plan, read from the user's file, or from the service's copy when the user's file is gone.
        /// </summary>
        public OperationPlan Plan => _plan ??= PlanManagers.Instance.Load(PlanSource, false, false).Plan.Value;
        private OperationPlan _plan;

        private string PlanSource => File.Exists(OriginalFileName) ? OriginalFileName : FilePath;

        /// <summary>
        /// Copies the plan (the user's file, or the service's copy when it is gone) into the folder, and plays that copy from then on.
        /// A copy that is already that file stays as it is.
        /// </summary>
        public bool Save(string folderPath)
        {
            var filePath = Path.Combine(folderPath, Path.GetFileName(OriginalFileName));
            var source = PlanSource;
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase))
                File.Copy(source, filePath, true);
            FilePath = filePath;
            return true;
        }
    }
}
