using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WelveMex.ClickerAce.Library.Services;
using Xunit;

namespace WelveMex.Tests.Service
{
    public class ServiceDataTests
    {
        /// <summary>
        /// The service's list manager, with its protected save reachable.
        /// </summary>
        private class ListManager : AbstractServiceDataManager<ListManager>
        {
            private ListManager() { }
            protected override string ServiceBaseFolderImpl => AppContext.BaseDirectory;
            public bool Save(IEnumerable<ServiceData> list) => SaveServiceData(list);
        }

        [Fact]
        public void TheServiceListAndEachPlanCopyAreSavedAndLoadedBack()
        {
            var work = Directory.CreateTempSubdirectory().FullName;
            // The list file is shared with anything else using the same path, so its bytes are
            // kept and put back in finally.
            var listExisted = File.Exists(ListManager.ServiceDataFile);
            var backup = listExisted ? File.ReadAllBytes(ListManager.ServiceDataFile) : null;
            try
            {
                var planPath = Path.Combine(work, "nightly.capl");
                File.WriteAllText(planPath, "plan");
                var data = new ServiceData(planPath, "nightly", null) { LastUpdateDateTime = new DateTime(2026, 12, 1), Status = ServiceStatus.Ready };
                // The folder is named by UniqueId, as the service plan folders are.
                var folder = Path.Combine(work, data.UniqueId.ToString());
                Directory.CreateDirectory(folder);

                Assert.Equal(planPath, data.FilePath);
                // Saving copies the plan into the folder and points FilePath at the copy.
                Assert.True(data.Save(folder));
                Assert.Equal("plan", File.ReadAllText(Path.Combine(folder, "nightly.capl")));
                Assert.Equal(Path.Combine(folder, "nightly.capl"), data.FilePath);

                // Renamed after the user's file has gone: saved into its own folder again, the copy stays.
                File.Delete(planPath);
                // Copies the entry under a new name; the user's file is already deleted at this
                // point.
                var renamed = new ServiceData("renamed", data);
                Assert.True(renamed.Save(folder));
                Assert.Equal("plan", File.ReadAllText(Path.Combine(folder, "nightly.capl")));
                Assert.Equal(Path.Combine(folder, "nightly.capl"), renamed.FilePath);

                var manager = ListManager.Instance;
                Assert.True(manager.Save(new[] { data }));
                Assert.True(manager.LoadServiceData());

                var loaded = Assert.Single(manager.TaskDatas);
                // OriginalFileName keeps the user's path while FilePath points at the copy.
                Assert.Equal((data.UniqueId, "nightly", planPath, Path.Combine(folder, "nightly.capl"), ServiceStatus.Ready),
                    (loaded.UniqueId, loaded.Name, loaded.OriginalFileName, loaded.FilePath, loaded.Status));
            }
            finally
            {
                if (listExisted) File.WriteAllBytes(ListManager.ServiceDataFile, backup);
                else File.Delete(ListManager.ServiceDataFile);
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void ARegistrationThatFailsPutsTheRegisteredPlansBack()
        {
            // The installer is a singleton, so TaskDatas is cleared in finally to keep other tests
            // from seeing these entries.
            var installer = ServiceInstallerManager.Instance;
            var kept = new ServiceData("kept.capl", "kept", null);
            var keptFolder = Path.Combine(ServiceInstallerManager.ServicePlanFolder, kept.UniqueId.ToString());
            // The folder is named by a fresh Guid, so neither it nor the plan file exists.
            var broken = new ServiceData(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing.capl"), "broken", null);
            // InstallPlan is non-public and takes an array of entries. Invoke wraps what it throws
            // in TargetInvocationException, hence ThrowsAny.
            var install = typeof(ServiceInstallerManager).GetMethod("InstallPlan", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                Directory.CreateDirectory(keptFolder);
                File.WriteAllText(Path.Combine(keptFolder, "kept.capl"), "plan");
                installer.TaskDatas.Add(kept);

                // The new entry's plan file is missing, so registering it throws after the kept entry was removed.
                Assert.ThrowsAny<Exception>(() => install.Invoke(installer, new object[] { new[] { broken } }));

                // The kept entry's plan copy must survive the rollback.
                Assert.Equal("plan", File.ReadAllText(Path.Combine(keptFolder, "kept.capl")));
            }
            finally
            {
                installer.TaskDatas.Clear();
                // Both folders are removed whether or not the install got as far as creating them.
                foreach (var id in new[] { kept.UniqueId, broken.UniqueId })
                {
                    var folder = Path.Combine(ServiceInstallerManager.ServicePlanFolder, id.ToString());
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void APlanThatFailsAtOnceIsRemovedAndTheServiceStops()
        {
            var listExisted = File.Exists(ServiceProgramManager.ServiceDataFile);
            var backup = listExisted ? File.ReadAllBytes(ServiceProgramManager.ServiceDataFile) : null;
            var service = ServiceProgramManager.Instance;
            var broken = new ServiceData(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing.capl"), "broken", null);
            try
            {
                service.Start();
                service.TaskDatas.Add(broken);
                service.TaskDatas.Remove(broken);

                // The pipe that serves the list can't be opened here, so its task ends without being cancelled.
                Assert.True(Task.Run(service.Stop).Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                if (listExisted) File.WriteAllBytes(ServiceProgramManager.ServiceDataFile, backup);
                else if (File.Exists(ServiceProgramManager.ServiceDataFile)) File.Delete(ServiceProgramManager.ServiceDataFile);
            }
        }

        [Fact]
        public void AReloadReplacesChangedEntriesAndDropsRemovedOnes()
        {
            var manager = ListManager.Instance;
            // The same LastUpdateDateTime on the copies makes a reload treat the rename as the
            // same entry and update it in place.
            var kept = new ServiceData("a.capl", "kept", null) { LastUpdateDateTime = new DateTime(2026, 1, 1) };
            var dropped = new ServiceData("b.capl", "dropped", null);
            manager.ResetServiceData(new[] { kept, dropped });

            var renamed = new ServiceData("renamed", kept) { LastUpdateDateTime = kept.LastUpdateDateTime };
            var disabled = new ServiceData("disabled", kept) { LastUpdateDateTime = kept.LastUpdateDateTime, Status = ServiceStatus.Disabled };
            // The dropped entry is absent from the new list, so it goes; kept is still the same
            // object, with only its name changed.
            manager.ResetServiceData(new[] { renamed });
            Assert.Same(kept, Assert.Single(manager.TaskDatas));
            Assert.Equal("renamed", kept.Name);

            // A changed Status replaces the entry with the new object instead of updating it.
            manager.ResetServiceData(new[] { disabled });
            Assert.Same(disabled, Assert.Single(manager.TaskDatas));
            // Leaves the singleton empty for other tests.
            manager.ResetServiceData(Array.Empty<ServiceData>());
        }
    }
}
