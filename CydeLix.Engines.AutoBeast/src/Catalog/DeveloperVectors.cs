/*
 * Builds a fixed, read-only catalogue of fifteen VectorDefinition records describing disk usage
 * left by developer tools, and exposes it through All. Each record pairs a detector (a
 * PathsDetector of PathSpec globs or a ProbeDetector with a probe kind) with either an automatic
 * remediator or a GuideSpec of manual steps, plus risk tier, consent, undo and edge-case text. The
 * process-name arrays declared first are shared by reference between a record's LockingProcesses
 * and, for most automatic records, its QuarantineRemediator, so one list drives both. The code
 * only builds data: C# runs static initializers in textual order, so the arrays are filled before
 * All reads them.
 */
namespace CydeLix.Engines.AutoBeast.Catalog
{
    using System.Collections.Generic;
    using CydeLix.Core.Settings;

    /// <summary>
    /// Developer Vectors Domain: folders that are correct to leave alone exactly
    /// while the toolchain runs and pure waste once nobody touches them.
    /// </summary>
    internal static class DeveloperVectors
    {
        /// <summary>
        /// Locking-process names for jetbrains.ide-system-dirs. The same array instance goes to
        /// that record's QuarantineRemediator and to its LockingProcesses, so editing it changes
        /// both. Names are lowercase with no ".exe", like every list in this class. Several overlap
        /// other lists on purpose: "java", "idea64" and "studio64" are also in GradleProcesses,
        /// "rider64" in NuGetProcesses, "goland64" in GoProcesses, "rustrover64" in RustProcesses
        /// and "pycharm64" in PythonProcesses. Removing a name here leaves those other records
        /// unchanged.
        /// </summary>
        private static readonly string[] JetBrainsProcesses =
        {
            "idea64", "pycharm64", "webstorm64", "phpstorm64", "rider64", "clion64", "goland64", "datagrip64",
            "rustrover64", "studio64", "fsnotifier", "jetbrains-toolbox", "java",
        };

        /// <summary>
        /// Locking-process names for nuget.global-packages, passed both as the
        /// QuarantineRemediator's LockingProcesses and as the record's LockingProcesses. Five names
        /// ("devenv", "msbuild", "dotnet", "vbcscompiler", "servicehub.roslyncodeanalysisservice")
        /// also appear in VisualStudioProcesses. "rider64" also appears in JetBrainsProcesses.
        /// These are separate arrays, so a name added to one list is not added to the other.
        /// </summary>
        private static readonly string[] NuGetProcesses =
        {
            "devenv", "msbuild", "dotnet", "vbcscompiler", "servicehub.roslyncodeanalysisservice",
            "rider64", "omnisharp", "microsoft.codeanalysis.languageserver",
        };

        /// <summary>
        /// Locking-process names for jvm.gradle-maven-artifacts, shared by its QuarantineRemediator
        /// and LockingProcesses. "java" is a broad name that this list shares with
        /// JetBrainsProcesses, so any running java process counts as a locker for both records.
        /// That record's EdgeCases text describes a narrower daemon command-line check, which this
        /// array does not express.
        /// </summary>
        private static readonly string[] GradleProcesses = { "java", "gradle", "idea64", "studio64" };

        /// <summary>
        /// Locking-process names for vs.ide-instance-caches, used by both its QuarantineRemediator
        /// and its LockingProcesses. The record's first EdgeCases string lists similar process
        /// names in prose. That text is not derived from this array, so a change in either place
        /// must be copied to the other by hand.
        /// </summary>
        private static readonly string[] VisualStudioProcesses =
        {
            "devenv", "msbuild", "msbuildtaskhost", "vbcscompiler", "servicehub.host.dotnet.x64",
            "servicehub.roslyncodeanalysisservice", "microsoft.servicehub.controller", "perfwatson2",
            "vsixinstaller", "dotnet",
        };

        /// <summary>
        /// Locking-process names for rust.cargo-rustup-caches, handed to its QuarantineRemediator
        /// and LockingProcesses. "code" also appears in GoProcesses, PythonProcesses and
        /// JsProcesses, and "rustrover64" appears in JetBrainsProcesses.
        /// </summary>
        private static readonly string[] RustProcesses = { "cargo", "rustc", "rust-analyzer", "rustup", "code", "rustrover64" };
        /// <summary>
        /// Locking-process names for go.module-and-toolchain-cache, used both by its
        /// QuarantineRemediator and as its LockingProcesses. That record detects through
        /// ProbeDetector(ProbeKind.DevToolCaches, "go") but remediates with a QuarantineRemediator,
        /// so this list is the only process gate passed to its remediator here.
        /// </summary>
        private static readonly string[] GoProcesses = { "go", "gopls", "dlv", "code", "goland64" };
        /// <summary>
        /// Locking-process names for debug.symbol-caches. This list is used only as the record's
        /// LockingProcesses: that record's remediator is ProbeRemediator(ProbeKind.SymbolCaches),
        /// which is built from the probe kind alone and receives no process list.
        /// </summary>
        private static readonly string[] SymbolProcesses = { "devenv", "windbgx", "windbg", "cdb", "kd", "wpa", "perfview", "msvsmon", "dotnet-symbol" };
        /// <summary>
        /// Locking-process names for python.uv-conda-caches, used only as its LockingProcesses. Its
        /// CommandRemediator is built from "uv.exe" and "cache prune" and takes no process list, so
        /// any gating by these names depends on the record-level field alone.
        /// </summary>
        private static readonly string[] PythonProcesses = { "python", "uv", "conda", "poetry", "pip", "code", "pycharm64", "jupyter" };
        /// <summary>
        /// Locking-process names for js.package-stores, used only as its LockingProcesses. Its
        /// remediator is ProbeRemediator(ProbeKind.DevToolCaches), which takes no process list. The
        /// same probe kind, with the argument "go" instead of "pnpm", serves as the detector of
        /// go.module-and-toolchain-cache.
        /// </summary>
        private static readonly string[] JsProcesses = { "node", "pnpm", "bun", "deno", "cypress", "code" };

        /// <summary>
        /// The fifteen records are kept in a List in insertion order, and that order is what
        /// enumeration of All yields; no two records share an Id. The six Guided records (docker,
        /// wsl, projects, hyperv, sdk, android) each set MinAggressiveness and Remediator to null
        /// and supply a Guide. The nine Auto records each set a MinAggressiveness and a Remediator
        /// and no Guide. Only the Guided records use RestorePointMode.None; every Auto record uses
        /// Recent. RequiresElevation is true only for the docker, wsl, hyperv and sdk records.
        /// Reversible is false only for the docker, wsl, hyperv and android records.
        /// </summary>
        public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
        {
            new VectorDefinition
            {
                // Ids are dotted lowercase strings, and other records name them in plain text:
                // projects.stale-build-output mentions js.package-stores, python.uv-conda-caches
                // mentions sdk.old-versions, and rust.cargo-rustup-caches mentions
                // projects.stale-build-output. Renaming an Id leaves those strings stale. The byte
                // ranges use a long shift by 20, which multiplies by 1,048,576. For example, 5000L
                // << 20 = 5,242,880,000 bytes and 250000L << 20 = 262,144,000,000 bytes. Without
                // the L suffix the shift would be done in 32-bit int, and that upper value would
                // not fit. The detector string below packs five candidate paths, separated by '|',
                // each with a %VARIABLE% placeholder.
                Id = "docker.desktop-data-disk",
                Name = "Docker Desktop data disk",
                Description = "Docker Desktop keeps every image layer, container, volume and build cache inside one expanding virtual disk (docker_data.vhdx on the WSL 2 backend, DockerDesktop.vhdx on Hyper-V). Unused images and build cache pile up inside it, and the file never shrinks after a prune until it is compacted. On PCs that build images this is usually the largest developer file, often 20 to 80 GB.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Guided,
                Tier = RiskTier.High,
                MinAggressiveness = null,
                Remediation = BloatRemediation.Guided,
                Tool = "docker system df --format \"{{json .}}\"; docker container prune -f; docker image prune -f; docker builder prune -a -f; docker desktop stop; wsl.exe --shutdown; Optimize-VHD -Path <docker_data.vhdx> -Mode Full",
                RequiresElevation = true,
                Reversible = false,
                Undo = "None. Pruned locally built images, stopped containers and volumes are gone; public images are pulled again from their registries. Nothing inside a virtual disk can go to the vault.",
                Consent = "After this you will no longer be able to start the listed stopped containers, use the listed unused images without rebuilding or pulling them again, or recover data in the listed unused volumes. Docker Desktop is stopped while the disk is compacted.",
                RestorePoint = RestorePointMode.None,
                ProtectedLocation = false,
                TypicalMinBytes = 5000L << 20,
                TypicalMaxBytes = 250000L << 20,
                Sources = new[]
                {
                    "https://docs.docker.com/desktop/features/wsl/",
                    "https://docs.docker.com/desktop/settings-and-maintenance/settings/",
                    "https://docs.docker.com/reference/cli/docker/system/prune/",
                    "https://docs.docker.com/reference/cli/docker/system/df/",
                    "https://docs.docker.com/reference/cli/docker/desktop/stop/",
                    "https://docs.docker.com/reference/cli/docker/volume/prune/",
                    "https://learn.microsoft.com/en-us/powershell/module/hyper-v/optimize-vhd",
                    "https://github.com/microsoft/WSL/issues/11421",
                },
                Icon = "container",
                ItemNoun = "virtual disk",
                Quick = true,
                Frequency = Frequency.Common,
                OsVersions = "Windows 10 22H2 and Windows 11; Docker Desktop 4.30+ uses wsl\\disk\\docker_data.vhdx, older builds wsl\\data\\ext4.vhdx; docker desktop stop needs 4.37+; Hyper-V backend on Pro/Enterprise only",
                Detector = new ProbeDetector(
                    ProbeKind.Vhdx,
                    "%LOCALAPPDATA%\\Docker\\wsl\\disk\\docker_data.vhdx|%LOCALAPPDATA%\\Docker\\wsl\\data\\ext4.vhdx|%LOCALAPPDATA%\\Docker\\wsl\\distro\\ext4.vhdx|%LOCALAPPDATA%\\Docker\\wsl\\main\\ext4.vhdx|%PUBLIC%\\Documents\\Hyper-V\\Virtual hard disks\\DockerDesktop.vhdx"),
                Remediator = null,
                Guide = new GuideSpec(
                    "Prune what Docker no longer uses, then compact the virtual disk with Docker Desktop stopped so the file gives the space back.",
                    new[]
                    {
                        "Open a terminal and run docker system df to see how much is reclaimable in images, containers, volumes and build cache.",
                        "Prune stopped containers, dangling images and build cache. Decide separately about docker image prune -a (removes every image no container uses, including locally built ones) and docker volume prune (removes anonymous volumes; with -a also named volumes that may hold databases).",
                        "Stop Docker Desktop (docker desktop stop on 4.37+, or Quit from the tray), then run wsl.exe --shutdown and check with wsl.exe -l -v that docker-desktop shows Stopped.",
                        "In an elevated PowerShell run Mount-VHD -ReadOnly, Optimize-VHD -Mode Full and Dismount-VHD on docker_data.vhdx. Without the Hyper-V module use diskpart: select vdisk file=<path>, attach vdisk readonly, compact vdisk, detach vdisk.",
                        "On the Hyper-V backend compact DockerDesktop.vhdx the same way with the DockerDesktopVM off.",
                        "Start Docker Desktop again and run docker system df once more.",
                    },
                    new[]
                    {
                        "docker system df --format \"{{json .}}\"",
                        "docker container prune -f",
                        "docker image prune -f",
                        "docker builder prune -a -f",
                        "docker desktop stop",
                        "wsl.exe --shutdown",
                        "Mount-VHD -Path \"%LOCALAPPDATA%\\Docker\\wsl\\disk\\docker_data.vhdx\" -ReadOnly; Optimize-VHD -Path \"%LOCALAPPDATA%\\Docker\\wsl\\disk\\docker_data.vhdx\" -Mode Full; Dismount-VHD -Path \"%LOCALAPPDATA%\\Docker\\wsl\\disk\\docker_data.vhdx\"",
                    },
                    null,
                    "https://docs.docker.com/desktop/features/wsl/",
                    "docker image prune -a removes locally built images whose Dockerfile may be gone, and docker volume prune -a removes named volumes holding databases or uploads. Never use Troubleshoot > Clean / Purge data: it wipes every image and volume."),
                LockingProcesses = new[] { "docker desktop", "com.docker.backend", "com.docker.build", "dockerd", "vmmemwsl", "vmwp", "wsl" },
                BaseConfidence = 50,
                EdgeCases = new[]
                {
                    "Read the disk location from %APPDATA%\\Docker\\settings-store.json (DataFolder, DiskPath) or the older settings.json (dataFolder, diskPath) before probing the default paths; both name the folder that holds the vhdx, and the settings files themselves are never candidates.",
                    "List a stale AppData vhdx as an orphan row when the configured location is on another drive; never compact or remove it.",
                    "Take the comparison size only after wsl.exe -l -v (UTF-16LE output) shows docker-desktop as Stopped; the allocated size changes under load.",
                    "Run docker system df only when \\\\.\\pipe\\docker_engine exists; parse one JSON object per line and the leading number and unit of the Reclaimable string; label vhdx minus Size as approximate slack.",
                    "Exclude docker volume prune and docker image prune -a from any select-all control; each needs its own tick.",
                    "Optimize-VHD -Mode Full is honoured only when the disk is attached read-only; require exit 0 and 'DiskPart successfully compacted' for the diskpart route.",
                    "The Disk image size cap in Settings > Resources limits growth; compaction does not change the cap.",
                    "Kubernetes in Docker Desktop keeps extra images that prune -a removes and Docker pulls again on the next start.",
                    "With WSL integration only, docker.exe may not be on PATH; look under %PROGRAMFILES%\\Docker\\Docker\\resources\\bin\\docker.exe.",
                    "Podman machine and Rancher Desktop distros are separate; never treat them as Docker Desktop disks.",
                    "A vhdx left by an uninstalled Docker Desktop (no Uninstall key, no Lxss entry) is listed as an orphan for the user to delete by hand.",
                },
            },
            new VectorDefinition
            {
                Id = "wsl.distro-vhdx",
                Name = "WSL 2 distro disk slack",
                Description = "Each WSL 2 distribution lives in an expanding ext4.vhdx. The file grows whenever Linux writes and never shrinks when Linux deletes, so after apt upgrades, npm installs and builds the disk is often 2 to 5 times larger than the data inside it. Compacting it while WSL is shut down gives the slack back.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Guided,
                Tier = RiskTier.Medium,
                MinAggressiveness = null,
                Remediation = BloatRemediation.Guided,
                Tool = "wsl.exe --shutdown; Mount-VHD -Path <ext4.vhdx> -ReadOnly; Optimize-VHD -Path <ext4.vhdx> -Mode Full; Dismount-VHD -Path <ext4.vhdx> (or diskpart: select vdisk file=<ext4.vhdx> / attach vdisk readonly / compact vdisk / detach vdisk)",
                RequiresElevation = true,
                Reversible = false,
                Undo = "None for a corrupted disk; only a prior wsl.exe --export tarball can be imported again. Compaction itself changes no file inside the distro.",
                Consent = "After this WSL is shut down and every running Linux process, terminal session and container inside WSL ends, including unsaved work in them. The disk is then compacted in place. Do not power off the PC until it finishes.",
                RestorePoint = RestorePointMode.None,
                ProtectedLocation = false,
                TypicalMinBytes = 2000L << 20,
                TypicalMaxBytes = 150000L << 20,
                Sources = new[]
                {
                    "https://learn.microsoft.com/en-us/windows/wsl/disk-space",
                    "https://learn.microsoft.com/en-us/windows/wsl/basic-commands#import-and-export-a-distribution",
                    "https://learn.microsoft.com/en-us/powershell/module/hyper-v/optimize-vhd",
                    "https://github.com/microsoft/WSL/issues/4699",
                    "https://github.com/microsoft/WSL/releases/tag/2.5.6",
                },
                Icon = "hard-drive",
                ItemNoun = "distro disk",
                Quick = true,
                Frequency = Frequency.Common,
                OsVersions = "Windows 10 22H2 and Windows 11 with Store WSL 2.x; WSL 2.4.4+ installs under %LOCALAPPDATA%\\wsl\\{GUID}; Optimize-VHD is missing on Home editions (use diskpart)",
                Detector = new ProbeDetector(
                    ProbeKind.Vhdx,
                    "%LOCALAPPDATA%\\wsl\\*\\ext4.vhdx|%LOCALAPPDATA%\\Packages\\*\\LocalState\\ext4.vhdx"),
                Remediator = null,
                Guide = new GuideSpec(
                    "Back the distro up if you care about it, shut WSL down and compact its virtual disk while nothing is running.",
                    new[]
                    {
                        "Optionally export a restorable copy first: wsl.exe --export <distro> <file>.tar.",
                        "Optionally run sudo fstrim -a inside the distro so freed ext4 blocks are discarded; blocks that were not trimmed are not reclaimed.",
                        "Close all terminals, VS Code Remote-WSL windows and Docker Desktop, then run wsl.exe --shutdown. This ends every running Linux process.",
                        "Confirm wsl.exe --list --running returns nothing.",
                        "In an elevated PowerShell run Mount-VHD -ReadOnly, Optimize-VHD -Mode Full and Dismount-VHD on ext4.vhdx (Pro/Enterprise). On Home use diskpart: select vdisk file=<path>, attach vdisk readonly, compact vdisk, detach vdisk.",
                        "Start the distro again and compare the file size.",
                    },
                    new[]
                    {
                        "wsl.exe --export <distro> <file>.tar",
                        "wsl.exe -d <distro> --exec sudo fstrim -a",
                        "wsl.exe --shutdown",
                        "wsl.exe --list --running",
                        "Mount-VHD -Path \"<ext4.vhdx>\" -ReadOnly; Optimize-VHD -Path \"<ext4.vhdx>\" -Mode Full; Dismount-VHD -Path \"<ext4.vhdx>\"",
                        "diskpart /s <script with: select vdisk file=\"<ext4.vhdx>\" / attach vdisk readonly / compact vdisk / detach vdisk / exit>",
                    },
                    null,
                    "https://learn.microsoft.com/en-us/windows/wsl/disk-space",
                    "Compacting while the distro runs, or a power loss during compaction, can corrupt the ext4 file system and lose everything inside. The WSL sparse-disk option (--set-sparse) has data-corruption reports and is not recommended."),
                LockingProcesses = new[] { "wsl", "wslservice", "wslhost", "vmmemwsl", "docker desktop", "code", "windowsterminal" },
                BaseConfidence = 60,
                EdgeCases = new[]
                {
                    "Enumerate HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Lxss\\{GUID}: DistributionName, BasePath (strip a leading \\\\?\\), Version (only 2 has a vhdx), State (skip anything with State != 1) and VhdFileName; never walk HKU.",
                    "Skip the distros docker-desktop, docker-desktop-data, podman-machine-* and rancher-desktop*; they belong to the Docker entry.",
                    "Skip a BasePath under the OneDrive root or with FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS unless the user acknowledges a full re-upload; never attach a partially hydrated placeholder.",
                    "Treat the Packages\\*\\LocalState glob as a last-resort orphan probe only; it also matches non-WSL packages.",
                    "Measure allocated bytes (GetCompressedFileSizeW); run df -B1 / inside the distro only when it is already running or the user consents to start it.",
                    "Decode wsl.exe output as UTF-16LE or set WSL_UTF8=1 before parsing.",
                    "Re-check wsl.exe --list --running right before the attach; wslservice.exe can respawn a distro (VS Code auto-reconnect) after the first check.",
                    "Distros installed with --location or imported to another drive are only found through the Lxss BasePath.",
                    "wsl --shutdown also stops WSLg GUI apps and any VS Code Remote-WSL server.",
                    "A vhdx on a Dev Drive (ReFS) may already be sparse; the allocated size is the truthful figure.",
                },
            },
            new VectorDefinition
            {
                Id = "projects.stale-build-output",
                Name = "Build output in stale projects",
                Description = "Project folders keep regenerable artefacts that dwarf the source: node_modules, Rust target, .NET bin and obj, Visual Studio .vs, Unreal DerivedDataCache, Python .venv and framework caches. In projects nobody has touched for months they are pure waste, yet removing them from an active project costs a long rebuild, so CydeLix lists them per project and you decide row by row.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Guided,
                Tier = RiskTier.Medium,
                MinAggressiveness = null,
                Remediation = BloatRemediation.Guided,
                Tool = "Move the artefact folder to the vault (same-volume rename); cargo clean for Rust target folders",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore the folder from the vault. Rebuilding or reinstalling is not an undo: lockfile drift and unpublished packages can change the result.",
                Consent = "After this you will need to rebuild or reinstall dependencies before the listed projects compile or run again. That needs internet access and can take minutes to hours per project. The folders stay in the vault until you clear it.",
                RestorePoint = RestorePointMode.None,
                ProtectedLocation = false,
                TypicalMinBytes = 200L << 20,
                TypicalMaxBytes = 60000L << 20,
                Sources = new[]
                {
                    "https://doc.rust-lang.org/cargo/guide/build-cache.html",
                    "https://bford.info/cachedir/",
                    "https://docs.unity3d.com/Manual/BehindtheScenes.html",
                    "https://dev.epicgames.com/documentation/en-us/unreal-engine/derived-data-cache",
                    "https://learn.microsoft.com/en-us/windows/dev-drive/",
                    "https://learn.microsoft.com/en-us/windows/win32/api/shobjidl_core/nn-shobjidl_core-ifileoperation",
                },
                Icon = "folder-code",
                ItemNoun = "build folder",
                Quick = false,
                Frequency = Frequency.Common,
                OsVersions = "Version-independent; .vs\\*\\v16 (VS 2019), v17 (VS 2022), v18 (VS 2026); Dev Drive volumes on Windows 11 23H2+",
                Detector = new PathsDetector(
                    new PathSpec("%USERPROFILE%\\source\\repos\\*\\node_modules", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\source\\repos\\*\\bin", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\source\\repos\\*\\obj", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\source\\repos\\*\\.vs", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\source\\repos\\*\\target", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\node_modules", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\node_modules", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\target", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\target", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\.vs", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\.vs", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\obj", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\obj", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\.venv", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\.venv", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\DerivedDataCache", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\Intermediate", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\.angular\\cache", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\.next\\cache", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\*\\*\\.dart_tool", WholeDir: true)),
                Remediator = null,
                Guide = new GuideSpec(
                    "Review the build folders of projects you have not touched in months and move the ones you no longer need to the vault; every one of them is recreated by the next build or install.",
                    new[]
                    {
                        "Check the list: path, artefact type, size, last source change and git status. Rows marked 'may contain hand edits' hold files the build did not create.",
                        "Close any IDE that has the project open (Visual Studio, VS Code, Rider, IntelliJ, Unity, Unreal Editor).",
                        "For Rust projects run cargo clean in the project first; it is the official way to drop the target folder.",
                        "Move the ticked folders to the vault. node_modules trees exceed MAX_PATH, so a same-volume move is used instead of the Recycle Bin.",
                        "Recreate when needed: npm ci or pnpm install, cargo build, dotnet build, reopen the solution in Visual Studio, reopen the editor for Unity or Unreal, python -m venv plus pip install for a virtual environment.",
                    },
                    new[] { "cargo clean", "npm ci", "pnpm install", "dotnet build", "python -m venv .venv" },
                    null,
                    "https://learn.microsoft.com/en-us/windows/dev-drive/",
                    "A hand-patched node_modules, a virtual environment with locally installed packages, or a dependency that has since been unpublished cannot be regenerated. Unreal Saved\\Config, Autosaves, Backup and SaveGames are user data and are never offered."),
                LockingProcesses = new[] { "node", "code", "devenv", "msbuild", "cargo", "rust-analyzer", "unity", "unrealeditor", "idea64", "rider64", "python" },
                BaseConfidence = 55,
                EdgeCases = new[]
                {
                    "Count an artefact folder only with its marker sibling: node_modules with package.json, target with target\\CACHEDIR.TAG, bin and obj with a *.csproj, *.vbproj or *.fsproj, .vs with a *.sln, *.csproj or *.vcxproj, Intermediate and DerivedDataCache with a *.uproject, .venv with pyvenv.cfg inside and a requirements*.txt, pyproject.toml, Pipfile or uv.lock beside it, .dart_tool with pubspec.yaml, .angular\\cache with angular.json, .next\\cache with next.config.*.",
                    "Mark a project stale only when the newest write outside artefact folders (cap the walk at 5,000 files) or the last line of .git\\logs\\HEAD is older than 90 days; .git\\index is rewritten by every git status and is not reliable.",
                    "Never follow reparse points (junctions, symlinks) or OneDrive placeholders (FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, OFFLINE); skip Desktop and Documents when they are OneDrive Known Folder Move roots unless the project is fully hydrated.",
                    "Never touch a project whose IDE has it open (devenv, Code, rider, idea, Unity, UnrealEditor handles, or a .vs\\*\\v1x\\.suo written in the last hour).",
                    "Size with allocated bytes; size node_modules\\.pnpm as the real tree and do not follow pnpm junctions into it; Yarn PnP projects (.yarn\\cache plus .pnp.cjs) are out of scope.",
                    "When .git exists record dirty or clean and flag artefact folders containing files not covered by .gitignore as 'may contain hand edits'.",
                    "Use the same-volume vault move (\\\\?\\ paths) as the primary route; use the Recycle Bin only for shallow trees below the per-volume quota on a volume that has one (Dev Drive, ReFS and network volumes do not).",
                    "Bytes still hard-linked from the pnpm store are counted here and by js.package-stores; freeing one does not free the other.",
                    "A .vs folder is usually hidden; enumerate with hidden and system attributes included.",
                    "Rust workspaces share one target folder and only the root has CACHEDIR.TAG; pnpm monorepos share node_modules through junctions and are removed at the root only.",
                    "Also scan configured roots such as %SYSTEMDRIVE%\\dev, \\src, \\projects, \\repos and every Dev Drive volume to depth 6.",
                },
            },
            new VectorDefinition
            {
                Id = "hyperv.vhdx-checkpoints",
                Name = "Hyper-V disks, checkpoints and saved states",
                Description = "Hyper-V virtual machines keep expanding .vhdx disks that never shrink, an .avhdx differencing disk for every checkpoint that grows until the checkpoint is removed and merged, and saved-state files the size of the VM's RAM. Deleted or renamed VMs often leave orphaned disks in the default folder. A single lab VM with a few forgotten checkpoints is 40 to 150 GB.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Guided,
                Tier = RiskTier.High,
                MinAggressiveness = null,
                Remediation = BloatRemediation.Guided,
                Tool = "Remove-VMCheckpoint -VMName <vm> -Name <checkpoint> -Confirm:$false; Remove-VMSavedState -VMName <vm>; Mount-VHD -Path <vhdx> -ReadOnly; Optimize-VHD -Path <vhdx> -Mode Full; Dismount-VHD -Path <vhdx>",
                RequiresElevation = true,
                Reversible = false,
                Undo = "None. A merged checkpoint cannot be recreated and a discarded saved state loses the in-memory session; only a prior Export-VM copy can be imported again.",
                Consent = "After this you will no longer be able to roll the listed virtual machines back to the listed checkpoints, and any saved (suspended) session is discarded. The VMs are powered off during compaction.",
                RestorePoint = RestorePointMode.None,
                ProtectedLocation = false,
                TypicalMinBytes = 5000L << 20,
                TypicalMaxBytes = 500000L << 20,
                Sources = new[]
                {
                    "https://learn.microsoft.com/en-us/powershell/module/hyper-v/optimize-vhd",
                    "https://learn.microsoft.com/en-us/powershell/module/hyper-v/remove-vmcheckpoint",
                    "https://learn.microsoft.com/en-us/powershell/module/hyper-v/get-vhd",
                    "https://learn.microsoft.com/en-us/powershell/module/hyper-v/export-vm",
                    "https://learn.microsoft.com/en-us/windows-server/virtualization/hyper-v/manage/manage-hyper-v-checkpoints",
                },
                Icon = "server",
                ItemNoun = "virtual disk",
                Quick = true,
                Frequency = Frequency.Occasional,
                OsVersions = "Windows 10 22H2 and Windows 11 Pro, Enterprise and Education only (Hyper-V is absent on Home); .vmgs files exist from VM configuration version 9",
                Detector = new ProbeDetector(
                    ProbeKind.Vhdx,
                    "%PUBLIC%\\Documents\\Hyper-V\\Virtual hard disks\\*.vhdx|%PUBLIC%\\Documents\\Hyper-V\\Virtual hard disks\\*.avhdx|%PUBLIC%\\Documents\\Hyper-V\\Virtual hard disks\\*.vhd|%PROGRAMDATA%\\Microsoft\\Windows\\Hyper-V\\Virtual Machines\\*.vhdx|%PROGRAMDATA%\\Microsoft\\Windows\\Hyper-V\\Virtual Machines\\*.avhdx"),
                Remediator = null,
                Guide = new GuideSpec(
                    "Review checkpoints and saved states per VM in Hyper-V Manager or PowerShell, export a VM before removing its rollback points, and compact disks with the VM off.",
                    new[]
                    {
                        "Run Get-VM, Get-VMSnapshot and Get-VHD in an elevated PowerShell to list VMs, checkpoints with their age and disk chains with FileSize and FragmentationPercentage.",
                        "Export a VM first if you may want it back: Export-VM -Name <vm> -Path <folder>. System Restore does not cover .vhdx or .avhdx files.",
                        "Remove checkpoints you no longer need one by one with Remove-VMCheckpoint; wait until (Get-VM <vm>).Status is no longer 'Merging disks' before the next one. Make sure the volume has at least as much free space as the .avhdx being merged.",
                        "Discard a saved session only when you do not need it: Remove-VMSavedState -VMName <vm> (the VM boots cold next time).",
                        "With the VM off, compact its disk: Mount-VHD -ReadOnly, Optimize-VHD -Mode Full, Dismount-VHD.",
                        "Review orphan disks in the default folder in File Explorer; CydeLix never deletes VM disks itself.",
                    },
                    new[]
                    {
                        "Get-VM | Select-Object Name, State, Path, CheckpointFileLocation, SmartPagingFilePath",
                        "Get-VMSnapshot -VMName * | Select-Object VMName, Name, CreationTime",
                        "Get-VMHardDiskDrive -VMName * | ForEach-Object { Get-VHD -Path $_.Path }",
                        "Export-VM -Name <vm> -Path <folder>",
                        "Remove-VMCheckpoint -VMName <vm> -Name <checkpoint> -Confirm:$false",
                        "Remove-VMSavedState -VMName <vm>",
                        "Mount-VHD -Path \"<vhdx>\" -ReadOnly; Optimize-VHD -Path \"<vhdx>\" -Mode Full; Dismount-VHD -Path \"<vhdx>\"",
                    },
                    null,
                    "https://learn.microsoft.com/en-us/windows-server/virtualization/hyper-v/manage/manage-hyper-v-checkpoints",
                    "Removing the wrong checkpoint drops a rollback point, deleting an orphan disk that a de-registered VM still needs destroys that VM, and a merge that runs out of disk space can break the chain."),
                LockingProcesses = new[] { "vmwp", "vmms", "vmcompute", "vmconnect" },
                BaseConfidence = 50,
                EdgeCases = new[]
                {
                    "Report 'needs elevation to inventory' unless the scan is elevated or the user is in Hyper-V Administrators; Get-VM returns nothing on a standard token, indistinguishable from no VMs.",
                    "Read DefaultVirtualHardDiskPath and DefaultExternalDataRoot from HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Virtualization; the ProgramData and Public Documents paths are only the fallback, and per-VM Path, CheckpointFileLocation and SmartPagingFilePath override them.",
                    "Walk each disk chain through Get-VHD ParentPath; an .avhdx sits beside its parent in the VM's disk folder, while the Snapshots folder holds checkpoint configuration (.vmcx, .vmrs), not disks.",
                    "Never mark as orphan anything under %PROGRAMDATA%\\Microsoft\\Windows\\Containers (Windows Sandbox, Application Guard) or any WSL BasePath; those utility VMs never appear in Get-VM.",
                    "Do not predict compaction gain from Get-VHD MinimumSize; estimate slack only as FileSize minus in-guest used bytes when the guest is reachable, otherwise say unknown.",
                    "Docker Desktop's Hyper-V backend DockerDesktopVM is a legitimate VM; its disk is handled by the Docker entry.",
                    "Quick Create VMs (Windows dev environment, Ubuntu) land in the default folders and are often forgotten.",
                    "Pass-through physical disks show no FileSize.",
                    "A checkpoint may be a deliberate rollback point before risky changes; show the age but leave the choice to the user.",
                },
            },
            new VectorDefinition
            {
                Id = "sdk.old-versions",
                Name = "Superseded SDK and module versions",
                Description = "Every .NET SDK update installs side by side and leaves earlier patch versions in Program Files\\dotnet at 300 to 500 MB each; every Windows SDK version installed by Visual Studio or on its own stays in Windows Kits\\10 at 1 to 3 GB each; Install-Module and Update-Module keep every previous module version, and Az alone is about 1 GB per version. All three have official uninstall paths and are never trimmed on their own.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Guided,
                Tier = RiskTier.Medium,
                MinAggressiveness = null,
                Remediation = BloatRemediation.Guided,
                Tool = "dotnet-core-uninstall remove --sdk <versions> --yes; dotnet workload clean --all; Uninstall-Module -Name <module> -RequiredVersion <version>",
                RequiresElevation = true,
                Reversible = true,
                Undo = "Reinstall the exact version: dotnet-install.ps1 -Version <v>, Install-Module -RequiredVersion <v>, or the Windows SDK archive installer. A restore point covers the uninstall registrations but not the removed folders.",
                Consent = "After this you will no longer be able to build projects pinned to the listed SDK versions, or run scripts that require the listed module versions, until those exact versions are installed again.",
                RestorePoint = RestorePointMode.None,
                ProtectedLocation = false,
                TypicalMinBytes = 1000L << 20,
                TypicalMaxBytes = 20000L << 20,
                Sources = new[]
                {
                    "https://learn.microsoft.com/en-us/dotnet/core/additional-tools/uninstall-tool-overview",
                    "https://learn.microsoft.com/en-us/dotnet/core/additional-tools/uninstall-tool-cli-remove",
                    "https://learn.microsoft.com/en-us/dotnet/core/versions/selection",
                    "https://learn.microsoft.com/en-us/windows-hardware/drivers/other-wdk-downloads",
                    "https://learn.microsoft.com/en-us/powershell/module/powershellget/uninstall-module",
                    "https://learn.microsoft.com/en-us/powershell/module/microsoft.powershell.psresourceget/uninstall-psresource",
                },
                Icon = "layers",
                ItemNoun = "SDK version",
                Quick = false,
                Frequency = Frequency.Common,
                OsVersions = "Windows 10 22H2 and Windows 11; dotnet-core-uninstall covers .NET Core 1.0 to current; Windows SDK 10.0.19041 to 10.0.26100; PowerShellGet 2.x and PSResourceGet 1.x",
                Detector = new PathsDetector(
                    new PathSpec("%PROGRAMFILES%\\dotnet\\sdk\\*"),
                    new PathSpec("%PROGRAMFILES%\\dotnet\\x64\\sdk\\*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\dotnet\\sdk\\*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\Include\\10.0.*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\Lib\\10.0.*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\bin\\10.0.*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\References\\10.0.*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\UnionMetadata\\10.0.*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\Redist\\10.0.*"),
                    new PathSpec("%PROGRAMFILES(X86)%\\Windows Kits\\10\\Source\\10.0.*"),
                    new PathSpec("%DOCUMENTS%\\WindowsPowerShell\\Modules\\*\\*"),
                    new PathSpec("%DOCUMENTS%\\PowerShell\\Modules\\*\\*"),
                    new PathSpec("%LOCALAPPDATA%\\PackageManagement\\NuGet\\Packages", true, 0, new[] { "nupkg" }, null, null, 0, false)),
                Remediator = null,
                Guide = new GuideSpec(
                    "Keep the newest version of each family and uninstall the superseded ones with the official tools; nothing here is deleted by hand.",
                    new[]
                    {
                        "Check the pins first: a global.json (sdk.version), a .vcxproj WindowsTargetPlatformVersion, a .wapproj TargetPlatformVersion or a #Requires line keeps a version in use.",
                        ".NET SDKs: install the uninstall tool (winget install --id Microsoft.DotNet.UninstallTool --source winget), run dotnet-core-uninstall list, then dry-run and remove --sdk with the explicit versions of each feature band you no longer need. SDKs installed by Visual Studio are removed through the Visual Studio Installer instead. Runtimes are never removed.",
                        "Packs and templates: run dotnet workload clean --all.",
                        "Windows SDKs: if a Visual Studio instance requires the version, open the Visual Studio Installer at Individual components > SDKs; otherwise use Settings > Apps > Installed apps or the Uninstall entry's QuietUninstallString (exit 0 and 3010 are success).",
                        "PowerShell modules: run Uninstall-Module -Name <module> -RequiredVersion <version> for each superseded version in a fresh pwsh -NoProfile; it fails when the module is loaded or is a dependency.",
                        "Leftover .nupkg files under %LOCALAPPDATA%\\PackageManagement\\NuGet\\Packages can be removed.",
                    },
                    new[]
                    {
                        "dotnet --list-sdks",
                        "winget install --id Microsoft.DotNet.UninstallTool --source winget",
                        "dotnet-core-uninstall list",
                        "dotnet-core-uninstall dry-run --sdk <versions>",
                        "dotnet-core-uninstall remove --sdk <versions> --yes",
                        "dotnet workload clean --all",
                        "Get-InstalledModule -AllVersions",
                        "Uninstall-Module -Name <module> -RequiredVersion <version>",
                    },
                    "ms-settings:appsfeatures",
                    "https://learn.microsoft.com/en-us/dotnet/core/additional-tools/uninstall-tool-overview",
                    "A project pinned to a removed SDK or Windows SDK version fails to build until it is installed again; a script that requires an older module version breaks. dotnet-core-uninstall --all-but-latest keeps only one SDK on the whole machine and is not recommended."),
                LockingProcesses = new[] { "dotnet", "msbuild", "devenv", "powershell", "pwsh", "code" },
                BaseConfidence = 55,
                EdgeCases = new[]
                {
                    "Count as superseded only versions other than the newest per .NET feature band (x.y.zNN), per Windows Kits version and per module name; the newest of each family is never a candidate.",
                    "Read dotnet --list-sdks for each root; on ARM64 the x64 SDK lives under %PROGRAMFILES%\\dotnet\\x64 and the command reports only the host architecture.",
                    "Skip any SDK whose Uninstall entry BundleCachePath or InstallSource is under %PROGRAMDATA%\\Microsoft\\VisualStudio\\Packages (Visual Studio owns it); dotnet-core-uninstall cannot remove SDKs installed by VS 2019 16.4 or newer.",
                    "Never sum shared\\*\\ runtime folders; runtimes stay and apps roll forward on patch.",
                    "Route packs and templates through dotnet workload clean --all (SDK 8.0.100+) or the SDK uninstaller, never folder deletion; packs are runtime-versioned, not SDK-versioned.",
                    "Treat a Windows SDK version as in use when vswhere -requires Microsoft.VisualStudio.Component.Windows11SDK.xxxxx lists it or a .vcxproj or .wapproj pins it; bin\\10.0.xxxxx.0 holds signtool and makeappx that MSIX packaging pins.",
                    "List only module folders that contain PSGetModuleInfo.xml; modules bundled with PowerShell under %PROGRAMFILES%\\PowerShell\\Modules and %WINDIR%\\System32\\WindowsPowerShell\\v1.0\\Modules are OS-owned and never listed.",
                    "Resolve the user module path from $env:PSModulePath or the MyDocuments known folder; OneDrive Known Folder Move relocates Documents.",
                    "Windows Kits also holds Debuggers, Emulation and App Certification Kit folders that belong to separate Uninstall entries.",
                    "Az and AzureRM side-by-side versions are often kept on purpose for scripts with #Requires -Version.",
                },
            },
            new VectorDefinition
            {
                Id = "nuget.global-packages",
                Name = "NuGet global packages folder",
                Description = "Every NuGet package version ever restored on this PC is extracted into the global packages folder and stays there; nothing in NuGet trims it. Years of SDK updates leave dozens of versions of Microsoft.* packages, runtime packs and analyzers, typically 5 to 15 GB. CydeLix moves the package folders to the vault so the next restore downloads only what current projects need, and a package from a feed that no longer exists can still be restored.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Medium,
                MinAggressiveness = SafetyTier.Balanced,
                Remediation = BloatRemediation.Quarantine,
                Tool = "dotnet nuget locals global-packages --list --force-english-output (location); vault move of <id>\\<version> folders",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore the package folders from the vault (.nupkg.metadata is restored last because it is the completeness marker). Anything not restored is downloaded again by the next dotnet restore from feeds that are still online.",
                Consent = "After this you will no longer be able to build .NET projects offline until each solution has been restored again, and the first restore of every project downloads its packages afresh. Packages from private feeds that no longer exist can only come back from the vault.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 1000L << 20,
                TypicalMaxBytes = 30000L << 20,
                Sources = new[]
                {
                    "https://learn.microsoft.com/en-us/nuget/consume-packages/managing-the-global-packages-and-cache-folders",
                    "https://learn.microsoft.com/en-us/dotnet/core/tools/dotnet-nuget-locals",
                },
                Icon = "package",
                ItemNoun = "package version",
                Quick = false,
                Frequency = Frequency.Common,
                OsVersions = "Windows 10 22H2 and Windows 11 with .NET SDK 6 to 10 or NuGet 4.8+",
                Detector = new PathsDetector(new PathSpec("%USERPROFILE%\\.nuget\\packages\\*\\*", WholeDir: true)),
                Remediator = new QuarantineRemediator(true, LockingProcesses: NuGetProcesses),
                LockingProcesses = NuGetProcesses,
                BaseConfidence = 60,
                EdgeCases = new[]
                {
                    "Resolve the folder from dotnet nuget locals global-packages --list --force-english-output (match /global-packages:\\s*(.+)$/ on the line tail; probe dotnet.exe on PATH, then %PROGRAMFILES%\\dotnet and %PROGRAMFILES(X86)%\\dotnet), else the NUGET_PACKAGES variable, else %USERPROFILE%\\.nuget\\packages.",
                    "Route to the guided path when any nuget.config in the scanned roots or %APPDATA%\\NuGet\\NuGet.Config lists a packageSource other than nuget.org; those packages may be unrecoverable.",
                    "Skip any <id>\\<version> folder whose .nupkg.metadata is younger than 1 hour or missing (a restore is in progress or the package is incomplete).",
                    "Never clear %TEMP%\\NuGetScratch in the same run: it holds the cross-process lock files the per-package move depends on.",
                    "Never run dotnet nuget locals global-packages --clear automatically; it is an aggressive, explicit choice with no vault copy.",
                    "Measure allocated bytes; the folder holds hundreds of thousands of small files and cluster slack matters.",
                    "When nuget.config sets updatePackageLastAccessTime=true, prefer the stale subset: packages whose .nupkg.metadata was not touched for 90 days.",
                    "A per-solution NUGET_PACKAGES or RestorePackagesPath override means that solution uses another folder, which is left alone.",
                    "http-cache, v3-cache and plugins-cache belong to apps.dev.caches and are not touched here.",
                    "Rider and VS Code (C# Dev Kit) hold packages open through their language servers.",
                },
            },
            new VectorDefinition
            {
                Id = "python.uv-conda-caches",
                Name = "uv package cache",
                Description = "uv keeps every downloaded wheel, built wheel and git checkout in its cache and never trims it on its own. uv cache prune removes only entries no project references, plus the ephemeral project environments uv recreates on next use. On machines with many Python projects the cache reaches several GB. apps.dev.caches covers only the pip cache.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Conservative,
                Remediation = BloatRemediation.Command,
                Tool = "uv cache prune",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Regenerates: the next uv sync or pip install downloads packages again. Nothing goes to the vault.",
                Consent = "After this the next environment creation or package install downloads packages again, which needs internet access. Existing environments keep working, and uv-managed ephemeral environments are recreated on next use.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 500L << 20,
                TypicalMaxBytes = 30000L << 20,
                Sources = new[]
                {
                    "https://docs.astral.sh/uv/concepts/cache/",
                    "https://docs.astral.sh/uv/reference/cli/#uv-cache",
                    "https://docs.conda.io/projects/conda/en/latest/commands/clean.html",
                    "https://python-poetry.org/docs/cli/#cache-clear",
                },
                Icon = "package-check",
                ItemNoun = "cache file",
                Quick = true,
                Frequency = Frequency.Common,
                OsVersions = "Version-independent; uv 0.4+ syntax",
                Detector = new PathsDetector(new PathSpec("%LOCALAPPDATA%\\uv\\cache", true, 0, null, null, new[] { "CACHEDIR.TAG", ".gitignore" }, 0, false)),
                Remediator = new CommandRemediator("uv.exe", "cache prune", new[] { 0 }, 600, null, null),
                LockingProcesses = PythonProcesses,
                BaseConfidence = 75,
                EdgeCases = new[]
                {
                    "Resolve the cache dir from uv cache dir (honours UV_CACHE_DIR) before assuming %LOCALAPPDATA%\\uv\\cache; resolve uv.exe from PATH, then %USERPROFILE%\\.local\\bin, and skip the step when it is absent.",
                    "Skip when python.exe, uv.exe, conda.exe, poetry.exe or Anaconda Navigator is mid-install.",
                    "Report the prune as estimated: only unreferenced entries are removed, so re-measure the folder afterwards.",
                    "conda: measure reclaimable bytes only from conda clean --all --dry-run --json (pkgs folders are hard-linked into every environment and are footprint, never reclaimable); at conservative run conda clean --index-cache --tarballs --tempfiles --logfiles -y, at balanced conda clean --all -y; skip tarball removal when conda config --show reports offline true or a non-public channel_alias; find conda.exe through the Miniconda3, Anaconda3, Miniforge3 or Mambaforge Uninstall entry; elevation is needed when pkgs_dirs resolves under %PROGRAMDATA%.",
                    "Poetry: at balanced run poetry cache clear <name> --all -n for each name from poetry cache list, with the cache dir from poetry config cache-dir.",
                    "pipx: the .cache folder under PIPX_HOME (pipx environment; %LOCALAPPDATA%\\pipx on 1.5+) may be moved to the vault.",
                    "Move the whole uv cache dir to the vault only at aggressive, never uv cache clean.",
                    "Never list CPython installs under %LOCALAPPDATA%\\Programs\\Python here; old interpreters belong to sdk.old-versions.",
                    "Windows Store Python keeps its pip cache under %LOCALAPPDATA%\\Packages\\PythonSoftwareFoundation.Python.3.*\\LocalCache\\Local\\pip\\cache.",
                    "Hugging Face and torch model caches (%USERPROFILE%\\.cache\\huggingface, .cache\\torch) are separate multi-GB vectors for another domain.",
                },
            },
            new VectorDefinition
            {
                Id = "jetbrains.ide-system-dirs",
                Name = "JetBrains IDE system directories",
                Description = "Every JetBrains IDE and Android Studio keeps a per-version system directory under %LOCALAPPDATA% holding project indexes, caches, compile-server output, logs and temp files. Each major upgrade creates a new one and the old one is left behind in full. Indexes for a few large projects reach several GB per version, and yearly upgrades across two or three IDEs leave 5 to 15 GB of orphans. The IDE rebuilds all of it on the next start.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Balanced,
                Remediation = BloatRemediation.Quarantine,
                Tool = "Vault move with the IDE closed (the in-IDE equivalent is File > Invalidate Caches)",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore from the vault. Caches and indexes regenerate on the next IDE start anyway.",
                Consent = "After this the affected IDEs re-index your projects on the next start, a few minutes for typical projects and longer for very large ones. No settings, plugins, project files or local history are removed.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 500L << 20,
                TypicalMaxBytes = 25000L << 20,
                Sources = new[]
                {
                    "https://www.jetbrains.com/help/idea/directories-used-by-the-ide-to-store-settings-caches-plugins-and-logs.html",
                    "https://www.jetbrains.com/help/idea/invalidate-caches.html",
                    "https://developer.android.com/studio/intro/studio-config",
                },
                Icon = "braces",
                ItemNoun = "cache file",
                Quick = false,
                Frequency = Frequency.Common,
                OsVersions = "Version-independent (2020.1+ layout); Android Studio Arctic Fox+ uses %LOCALAPPDATA%\\Google\\AndroidStudio<year>.<n>; Toolbox 2.0+ installs under %LOCALAPPDATA%\\Programs",
                Detector = new PathsDetector(
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\*\\caches"),
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\*\\index"),
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\*\\compile-server"),
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\*\\jcef_cache"),
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\*\\tmp"),
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\*\\log", true, 7, null, null, null, 0, false),
                    new PathSpec("%LOCALAPPDATA%\\Google\\AndroidStudio*\\caches"),
                    new PathSpec("%LOCALAPPDATA%\\Google\\AndroidStudio*\\index"),
                    new PathSpec("%LOCALAPPDATA%\\Google\\AndroidStudio*\\tmp"),
                    new PathSpec("%LOCALAPPDATA%\\Google\\AndroidStudio*\\log", true, 7, null, null, null, 0, false),
                    new PathSpec("%LOCALAPPDATA%\\JetBrains\\Toolbox\\logs", true, 7, null, null, null, 0, false)),
                Remediator = new QuarantineRemediator(true, LockingProcesses: JetBrainsProcesses, AllowPermanentDelete: true),
                LockingProcesses = JetBrainsProcesses,
                BaseConfidence = 75,
                EdgeCases = new[]
                {
                    "Resolve the system dir from idea.system.path in %APPDATA%\\JetBrains\\<Product><Ver>\\idea.properties, the install's bin\\idea.properties or the <PRODUCT>_PROPERTIES variable before assuming the default.",
                    "Match only version folders named ^(IntelliJIdea|IdeaIC|PyCharm|PyCharmCE|WebStorm|PhpStorm|Rider|CLion|GoLand|RubyMine|DataGrip|RustRover|DataSpell|Aqua|Fleet|Gateway|JetBrainsClient|Writerside|AndroidStudio)(\\d{4}\\.\\d)(Preview)?$; never touch the Toolbox\\apps tree (IDE binaries).",
                    "Skip a system dir when <system>\\.lock exists or any *.lock file in it is younger than 2 minutes, not just when a process name matches (launcher stubs are renamed often).",
                    "Keep log files younger than 7 days; JetBrains support asks for them in bug reports.",
                    "Never touch workspace\\, LocalHistory\\, %APPDATA%\\JetBrains\\* (config, keymaps, plugins) or the config dir.",
                    "Move a whole orphan system dir (its .home install path no longer exists and no product-info.json from Uninstall keys or Toolbox state.json matches) only after 30 days idle and always excluding LocalHistory\\ and workspace\\.",
                    "Rider also keeps %LOCALAPPDATA%\\JetBrains\\Rider<ver>\\resharper-host\\ and %LOCALAPPDATA%\\JetBrains\\Shared\\vAny\\ shared caches; both regenerate.",
                    "Toolbox-installed IDEs are not in the Uninstall registry; %LOCALAPPDATA%\\JetBrains\\Toolbox\\state.json tools[].installLocation is the source.",
                    "EAP and Preview versions share the pattern and are often used side by side; the .home test handles them.",
                    "Leave previous Toolbox builds to Toolbox > Settings > 'Keep previous versions of the tool'; there is no CLI.",
                },
            },
            new VectorDefinition
            {
                Id = "js.package-stores",
                Name = "pnpm content-addressable store",
                Description = "pnpm keeps every package version it ever installed in a content-addressable store and hard-links it into projects. Packages no project references any more stay in the store until pnpm store prune removes them, and on machines with many JavaScript projects the store reaches several GB. apps.dev.caches covers only the npm cache and Yarn v1.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Conservative,
                Remediation = BloatRemediation.Command,
                Tool = "pnpm store prune",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Regenerates: the next pnpm install downloads what a project needs again. When pnpm is not installed the store folder goes to the vault and can be restored from there.",
                Consent = "After this the next install in affected projects downloads packages again, which needs internet access.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 300L << 20,
                TypicalMaxBytes = 15000L << 20,
                Sources = new[]
                {
                    "https://pnpm.io/cli/store",
                    "https://yarnpkg.com/cli/cache/clean",
                    "https://bun.sh/docs/cli/pm",
                    "https://docs.deno.com/runtime/reference/cli/clean/",
                    "https://docs.cypress.io/app/references/command-line#cypress-cache-command",
                    "https://playwright.dev/docs/browsers#managing-browser-binaries",
                },
                Icon = "boxes",
                ItemNoun = "store file",
                Quick = true,
                Frequency = Frequency.Common,
                OsVersions = "Version-independent; pnpm 10 uses store\\v10, pnpm 7 to 9 use store\\v3",
                Detector = new ProbeDetector(ProbeKind.DevToolCaches, "pnpm"),
                Remediator = new ProbeRemediator(ProbeKind.DevToolCaches),
                LockingProcesses = JsProcesses,
                BaseConfidence = 75,
                EdgeCases = new[]
                {
                    "Resolve the store with pnpm store path (honours store-dir in .npmrc and Dev Drive moves) and the cache with pnpm config get cache-dir; pnpm\\cache and pnpm-cache are the same logical cache, dedupe by resolved path.",
                    "Count each store file once by (VolumeSerialNumber, FileIndex): the store is hard-linked into node_modules\\.pnpm on the same volume, so freeing it does not free bytes still linked from projects.",
                    "Never run npx for a tool that is not installed; resolve the binary in node_modules\\.bin or the global prefix, and fall back to moving the store folder to the vault when pnpm is missing (Corepack shims may leave pnpm off PATH while the folders exist).",
                    "chrome.exe and firefox.exe block only when their command line points inside ms-playwright or Cypress\\Cache; the user's own browser never blocks a prune.",
                    "At balanced also run yarn cache clean --mirror (Yarn Berry global cache), bun pm cache rm and deno clean (scoped to the denoDir from deno info --json), then run the project-local playwright install in each scanned project and move only still-unreferenced Playwright and Puppeteer browser builds to the vault.",
                    "At conservative also run cypress cache prune through a project-local binary, and move node-gyp\\Cache versions for Node majors no version manager (nvm, fnm, volta) lists and electron\\Cache versions older than the newest to the vault.",
                    "Move the whole store dir to the vault only at aggressive, after pnpm store prune.",
                    "Playwright browsers installed with PLAYWRIGHT_BROWSERS_PATH=0 live inside each project's node_modules; browsers are also used by the VS Code Playwright extension and Playwright MCP servers outside any scanned project.",
                },
            },
            new VectorDefinition
            {
                Id = "jvm.gradle-maven-artifacts",
                Name = "Gradle wrapper distributions and daemon logs",
                Description = "Every Gradle version a project's wrapper has ever requested is unpacked into .gradle\\wrapper\\dists at 130 to 200 MB each and only removed when a daemon runs its 30-day cleanup. Daemon logs accumulate per version. apps.dev.caches already clears .gradle\\caches; this entry covers the folders it leaves alone. Maven's .m2\\repository is listed for review only.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Balanced,
                Remediation = BloatRemediation.Quarantine,
                Tool = "Vault move of stale wrapper distributions and daemon logs (Gradle's own cleanup runs from init.d when a daemon exits; there is no on-demand CLI)",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore from the vault. A wrapper distribution is downloaded again by the next build anyway.",
                Consent = "After this the next Gradle build of affected projects downloads its distribution again, which needs internet access and a few minutes.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 300L << 20,
                TypicalMaxBytes = 15000L << 20,
                Sources = new[]
                {
                    "https://docs.gradle.org/current/userguide/directory_layout.html",
                    "https://docs.gradle.org/current/userguide/gradle_wrapper.html",
                    "https://maven.apache.org/guides/introduction/introduction-to-repositories.html",
                    "https://maven.apache.org/plugins/maven-dependency-plugin/purge-local-repository-mojo.html",
                },
                Icon = "coffee",
                ItemNoun = "distribution",
                Quick = true,
                Frequency = Frequency.Common,
                OsVersions = "Version-independent; Gradle 8.x/9.x layout; Maven 3.x resolver writes _remote.repositories",
                Detector = new PathsDetector(
                    new PathSpec("%USERPROFILE%\\.gradle\\wrapper\\dists\\gradle-*", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\.gradle\\daemon\\*", false, 7, new[] { "log" }, null, null, 0, false),
                    new PathSpec("%USERPROFILE%\\.gradle\\kotlin-profile", true, 7, null, null, null, 0, false)),
                Remediator = new QuarantineRemediator(true, LockingProcesses: GradleProcesses, AllowPermanentDelete: true),
                LockingProcesses = GradleProcesses,
                BaseConfidence = 65,
                EdgeCases = new[]
                {
                    "Resolve the Gradle home from GRADLE_USER_HOME before assuming %USERPROFILE%\\.gradle (Dev Drive users move it).",
                    "Move a wrapper distribution only when it is referenced by no gradle\\wrapper\\gradle-wrapper.properties distributionUrl in the scanned roots, was not written to in 30 days and is not the newest by parsed version number (8.10 is newer than 8.7); a dist folder with a .zip.lck but no .zip.ok marker is an aborted download and always a candidate.",
                    "Never move a distribution whose distributionUrl points to a host other than services.gradle.org (corporate mirror).",
                    "Skip when any java.exe has org.gradle.launcher.daemon.bootstrap.GradleDaemon in its command line; gradle --stop only stops daemons of the same version.",
                    "Never list jdks\\ (toolchain-downloaded JDKs) or native\\ as candidates.",
                    "Maven .m2\\repository is an explicit-tick, medium-risk review only: exclude local-only artifacts (no _remote.repositories, an empty repository id 'artifact.jar>=', *-SNAPSHOT versions, a maven-metadata-local.xml sibling); resolve the repo from <localRepository> in settings.xml or -Dmaven.repo.local; per project mvn dependency:purge-local-repository -DreResolve=false is the official route.",
                    "Android Studio bundles its own Gradle in the IDE folder; projects still use wrapper dists.",
                    "Develocity caches live in .gradle\\enterprise and are small; Kotlin daemon logs in %TEMP% belong to windows.temp.user.",
                    "A wrapper dist referenced only by a project outside the scanned roots looks unreferenced; the 30-day idle guard also applies.",
                },
            },
            new VectorDefinition
            {
                Id = "debug.symbol-caches",
                Name = "Debugger symbol caches",
                Description = "Visual Studio, WinDbg, Windows Performance Analyzer, PerfView and dotnet-symbol download PDBs from the Microsoft public symbol server and keep them in local caches indefinitely. Every Windows update produces new OS PDBs, so the cache only grows; 5 to 20 GB is routine on PCs used for native or crash debugging. Public symbols download again on demand.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Conservative,
                Remediation = BloatRemediation.Quarantine,
                Tool = "Vault move of PDB folders older than 30 days (the Visual Studio equivalent is Tools > Options > Debugging > Symbols > Empty Symbol Cache)",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore from the vault. Public symbols are downloaded again by the next debug session anyway.",
                Consent = "After this the next debugging or profiling session downloads symbols from the symbol server again, a few seconds to minutes per module, before stack traces are readable.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 500L << 20,
                TypicalMaxBytes = 20000L << 20,
                Sources = new[]
                {
                    "https://learn.microsoft.com/en-us/visualstudio/debugger/specify-symbol-dot-pdb-and-source-files-in-the-visual-studio-debugger",
                    "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/symbol-path",
                    "https://learn.microsoft.com/en-us/windows-hardware/test/wpt/loading-symbols",
                },
                Icon = "bug",
                ItemNoun = "symbol folder",
                Quick = false,
                Frequency = Frequency.Common,
                OsVersions = "Version-independent; VS 2022/2026 default cache %LOCALAPPDATA%\\Temp\\SymbolCache; WinDbg (Store) default %PROGRAMDATA%\\Dbg\\sym; dotnet-symbol default %USERPROFILE%\\.dotnet\\symbolcache",
                Detector = new ProbeDetector(ProbeKind.SymbolCaches),
                Remediator = new ProbeRemediator(ProbeKind.SymbolCaches),
                LockingProcesses = SymbolProcesses,
                BaseConfidence = 70,
                EdgeCases = new[]
                {
                    "Resolve cache dirs from _NT_SYMBOL_PATH and _NT_ALT_SYMBOL_PATH (HKCU\\Environment and the machine Session Manager\\Environment): in srv*<cache>*<server> the cache is the element after srv* only when a server follows; also honour cache*<dir> and symsrv*symsrv.dll*<cache>*<server>.",
                    "Exclude any directory that is the server (last) component of an srv* element and any directory containing 000Admin\\ (a symstore-managed store); never use fixed guesses such as %SYSTEMDRIVE%\\Symbols or \\SymCache.",
                    "Read the Visual Studio SymbolCacheDir from privateregistry.bin only when no devenv.exe runs (it opens the hive exclusively); otherwise use the default %LOCALAPPDATA%\\Temp\\SymbolCache.",
                    "Treat _NT_SYMCACHE_PATH (WPA .symcache files, default %SYSTEMDRIVE%\\symcache) separately with its own layout check.",
                    "Accept only the symbol-store layout: <file>.pdb\\<GUID><age>\\, the 2-tier <xx>\\<file>.pdb\\<GUID><age>\\ with index2.txt, file.ptr redirects and .dll/.exe/.sys image folders.",
                    "At conservative move only <name>.pdb\\<GUID> folders older than 30 days inside SymbolCache\\MicrosoftPublicSymbols, %PROGRAMDATA%\\Dbg\\sym and .dotnet\\symbolcache; at balanced the whole contents of those public caches, and non-public subfolders of a resolved cache only with the server they came from shown.",
                    "Dedupe by fully resolved path: %TEMP%\\SymbolCache and %LOCALAPPDATA%\\Temp\\SymbolCache are the same dir and MicrosoftPublicSymbols is a subfolder of it; coordinate the age threshold with windows.temp.user so nothing is counted twice.",
                    "Source-server extracted files (SymbolCache\\src) are also regenerable.",
                    "Symbols for a private build whose internal server no longer has them cannot be fetched again; list those subfolders separately.",
                },
            },
            new VectorDefinition
            {
                Id = "android.sdk-avd-images",
                Name = "Android emulators and SDK components",
                Description = "Each Android Virtual Device keeps a multi-GB writable disk overlay plus quick-boot snapshots holding RAM and disk state, and every system image, NDK and build-tools version installed through the SDK Manager stays until you uninstall it. Developers who create an AVD per API level and let Android Studio auto-update components typically hold 10 to 40 GB here.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Guided,
                Tier = RiskTier.Medium,
                MinAggressiveness = null,
                Remediation = BloatRemediation.Guided,
                Tool = "avdmanager.bat delete avd -n <name>; sdkmanager.bat --uninstall \"<package;path>\"",
                RequiresElevation = false,
                Reversible = false,
                Undo = "None for the data inside a deleted emulator. SDK components install again through sdkmanager; a quick-boot snapshot is written again on the next emulator save.",
                Consent = "After this the listed emulators and the data inside them are gone, and the listed SDK components must be downloaded again before projects that need them build.",
                RestorePoint = RestorePointMode.None,
                ProtectedLocation = false,
                TypicalMinBytes = 2000L << 20,
                TypicalMaxBytes = 60000L << 20,
                Sources = new[]
                {
                    "https://developer.android.com/studio/run/managing-avds",
                    "https://developer.android.com/tools/avdmanager",
                    "https://developer.android.com/tools/sdkmanager",
                    "https://developer.android.com/tools/variables",
                },
                Icon = "smartphone",
                ItemNoun = "emulator image",
                Quick = false,
                Frequency = Frequency.Occasional,
                OsVersions = "Version-independent; emulator 27.x+ qcow2 overlays; Android Studio Hedgehog+ and cmdline-tools 11+ syntax",
                Detector = new PathsDetector(
                    new PathSpec("%USERPROFILE%\\.android\\avd\\*.avd", WholeDir: true),
                    new PathSpec("%LOCALAPPDATA%\\Android\\Sdk\\system-images\\android-*\\*\\*"),
                    new PathSpec("%LOCALAPPDATA%\\Android\\Sdk\\ndk\\*"),
                    new PathSpec("%LOCALAPPDATA%\\Android\\Sdk\\build-tools\\*"),
                    new PathSpec("%LOCALAPPDATA%\\Android\\Sdk\\.temp"),
                    new PathSpec("%USERPROFILE%\\.android\\cache", WholeDir: true)),
                Remediator = null,
                Guide = new GuideSpec(
                    "Review your emulators and SDK components in Android Studio and remove the ones no project needs; quick-boot snapshots are the low-risk first step.",
                    new[]
                    {
                        "Close the emulator and Android Studio.",
                        "Quick-boot state: in Device Manager choose Cold Boot Now, or remove the snapshots\\default_boot folder of an AVD you rarely use; the next start is a cold boot. Named snapshots are deliberately saved device states; review them one by one.",
                        "Emulators you no longer use: Device Manager > Delete, or avdmanager delete avd -n <name>. App data and test accounts inside the device are lost.",
                        "SDK components: open SDK Manager or run sdkmanager --uninstall for system images no AVD uses and for NDK, build-tools and platform versions no project pins (ndkVersion, buildToolsVersion, compileSdk). The emulator, platform-tools and cmdline-tools packages are required.",
                        "Run sdkmanager --list_installed and avdmanager list avd afterwards to confirm.",
                    },
                    new[]
                    {
                        "avdmanager.bat list avd",
                        "sdkmanager.bat --list_installed",
                        "avdmanager.bat delete avd -n <name>",
                        "sdkmanager.bat --uninstall \"system-images;android-34;google_apis;x86_64\"",
                        "adb -s emulator-<port> emu avd snapshot delete <name>",
                    },
                    null,
                    "https://developer.android.com/studio/run/managing-avds",
                    "Deleting an AVD destroys the test accounts, app state and files inside the emulated device. Removing an NDK, build-tools or platform version a project pins breaks its build until it is installed again."),
                LockingProcesses = new[] { "emulator", "qemu-system-x86_64", "studio64", "adb", "crashpad_handler" },
                BaseConfidence = 55,
                EdgeCases = new[]
                {
                    "Resolve the SDK root from ANDROID_HOME or ANDROID_SDK_ROOT, then HKCU\\Software\\Android Studio SdkPath, else %LOCALAPPDATA%\\Android\\Sdk; the AVD home from ANDROID_AVD_HOME, ANDROID_USER_HOME\\avd, then %USERPROFILE%\\.android\\avd, and follow the path= line of each <name>.ini because the .avd folder may live elsewhere.",
                    "Size with allocated bytes: the qcow2 overlays are sparse and their logical size equals the full data partition even for a fresh AVD.",
                    "Size snapshots\\default_boot (quick-boot) separately from named snapshots (snapshots\\<name> with snapshot.pb), which are listed individually and never bulk-removed.",
                    "Mark an AVD 'has user data' and leave it unticked by default when userdata-qemu.img.qcow2 is more than one boot newer than the AVD creation time.",
                    "Count a system image as a candidate only when no AVD's config.ini image.sysdir.1 references it; an NDK or build-tools version only when it is not the newest and no scanned build.gradle pins it; a platform only when no compileSdk or targetSdk references it.",
                    "Never list the emulator, platform-tools or cmdline-tools packages.",
                    "Move a quick-boot snapshot to the vault only when emulator.exe is not running; it restores only while hardware-qemu.ini and config.ini are unchanged.",
                    "Visual Studio's Android SDK (Xamarin, .NET MAUI) lives at %PROGRAMFILES(X86)%\\Android\\android-sdk with the same layout (HKLM\\SOFTWARE\\WOW6432Node\\Android SDK Tools Path).",
                    "Flutter, React Native and Unity users have the SDK without Android Studio; avdmanager and sdkmanager still exist under cmdline-tools.",
                    "NDK versions pinned in projects outside the scanned roots are not detected; show the versions and let the user decide.",
                },
            },
            new VectorDefinition
            {
                Id = "rust.cargo-rustup-caches",
                Name = "Cargo sources and rustup leftovers",
                Description = "Cargo extracts every downloaded crate into registry\\src and clones every git dependency into git\\checkouts; rustup leaves aborted downloads in downloads and tmp. All of it is rebuilt from registry\\cache or the network on the next cargo build. apps.dev.caches only clears registry\\cache. Old toolchains (0.6 to 2 GB each) are listed for review; removing one is a rustup command you confirm.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Conservative,
                Remediation = BloatRemediation.Quarantine,
                Tool = "Vault move of .cargo\\registry\\src, .cargo\\git\\checkouts, .rustup\\downloads and .rustup\\tmp",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore from the vault. The next cargo build extracts the sources again from registry\\cache or downloads them.",
                Consent = "After this the next cargo build of affected projects extracts or downloads its crate sources again, which may need internet access.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 1000L << 20,
                TypicalMaxBytes = 25000L << 20,
                Sources = new[]
                {
                    "https://doc.rust-lang.org/cargo/guide/cargo-home.html",
                    "https://rust-lang.github.io/rustup/concepts/toolchains.html",
                    "https://doc.rust-lang.org/cargo/reference/unstable.html#gc",
                    "https://blog.rust-lang.org/2025/06/26/Rust-1.88.0/",
                },
                Icon = "cog",
                ItemNoun = "crate source",
                Quick = true,
                Frequency = Frequency.Occasional,
                OsVersions = "Version-independent; automatic cache GC needs Cargo 1.88+; sparse index default since 1.70; cargo clean gc remains nightly-only",
                Detector = new PathsDetector(
                    new PathSpec("%USERPROFILE%\\.cargo\\registry\\src\\*", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\.cargo\\git\\checkouts\\*", WholeDir: true),
                    new PathSpec("%USERPROFILE%\\.rustup\\downloads", true, 0, null, null, null, 0, false),
                    new PathSpec("%USERPROFILE%\\.rustup\\tmp", true, 0, null, null, null, 0, false)),
                Remediator = new QuarantineRemediator(true, LockingProcesses: RustProcesses, AllowPermanentDelete: true),
                LockingProcesses = RustProcesses,
                BaseConfidence = 70,
                EdgeCases = new[]
                {
                    "Resolve CARGO_HOME and RUSTUP_HOME from the environment before assuming %USERPROFILE%\\.cargo and %USERPROFILE%\\.rustup; rustup stays under %USERPROFILE% even when CARGO_HOME moved.",
                    "Move registry\\src folders of crates.io index hashes only; map each index hash to its registry through .cargo\\config.toml [registries] and skip src folders of other registries once apps.dev.caches has cleared registry\\cache.",
                    "Run only when online when apps.dev.caches has already cleared registry\\cache in the same run; the sources then come from the network.",
                    "Never run rustup toolchain uninstall automatically: at balanced offer it for toolchains that are not default or active (rustup toolchain list), not linked (skip every reparse point under toolchains\\), not referenced by any rust-toolchain or rust-toolchain.toml in the scanned roots, rustup override list or RUSTUP_TOOLCHAIN, and older than 90 days; dated nightlies are the prime candidates, and rustup component remove rust-docs --toolchain <name> is the softer option (about 700 MB).",
                    "Report registry\\index separately and keep it out of the conservative tier; it is small with the sparse protocol but 1 to 2 GB with a legacy git index.",
                    "Move .cargo\\git\\db to the vault only at aggressive (cloned again on the next build).",
                    "Never run cargo clean gc; it needs nightly with -Zgc and exits 101 on stable.",
                    "When neither rustup.exe on PATH nor %CARGO_HOME%\\bin\\rustup.exe exists, the toolchains\\ contents are orphans of an uninstalled rustup and are reported in full.",
                    "Project target folders, often the biggest Rust cost, belong to projects.stale-build-output.",
                },
            },
            new VectorDefinition
            {
                Id = "vs.ide-instance-caches",
                Name = "Visual Studio instance caches",
                Description = "Each Visual Studio instance keeps regenerable caches under %LOCALAPPDATA%\\Microsoft\\VisualStudio\\<ver>_<instanceId>: the MEF ComponentModelCache, the WinForms designer ShadowCache and the project and item template caches, plus queued telemetry under VSApplicationInsights. Visual Studio rebuilds all of them on the next start; deleting ComponentModelCache is Microsoft's documented MEF troubleshooting step.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Low,
                MinAggressiveness = SafetyTier.Conservative,
                Remediation = BloatRemediation.Quarantine,
                Tool = "Vault move with Visual Studio closed (devenv /updateconfiguration rebuilds the package cache)",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore from the vault. The caches regenerate on the next Visual Studio start anyway.",
                Consent = "After this Visual Studio rebuilds its component and template caches on the next start, so the first launch is slightly slower. No projects, settings or extensions are removed.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 200L << 20,
                TypicalMaxBytes = 6000L << 20,
                Sources = new[]
                {
                    "https://learn.microsoft.com/en-us/visualstudio/install/tools-for-managing-visual-studio-instances",
                    "https://learn.microsoft.com/en-us/visualstudio/ide/reference/resetuserdata-devenv-exe",
                    "https://learn.microsoft.com/en-us/visualstudio/ide/troubleshooting-broken-references",
                    "https://learn.microsoft.com/en-us/dotnet/core/tools/dotnet-new-uninstall",
                },
                Icon = "code",
                ItemNoun = "cache file",
                Quick = true,
                Frequency = Frequency.Common,
                OsVersions = "Visual Studio 2019 (16.0_), 2022 (17.0_) and 2026 (18.0_) on Windows 10 22H2 and Windows 11",
                Detector = new PathsDetector(
                    new PathSpec("%LOCALAPPDATA%\\Microsoft\\VisualStudio\\1?.0_*\\ComponentModelCache"),
                    new PathSpec("%LOCALAPPDATA%\\Microsoft\\VisualStudio\\1?.0_*\\Designer\\ShadowCache"),
                    new PathSpec("%LOCALAPPDATA%\\Microsoft\\VisualStudio\\1?.0_*\\ProjectTemplatesCache"),
                    new PathSpec("%LOCALAPPDATA%\\Microsoft\\VisualStudio\\1?.0_*\\ItemTemplatesCache"),
                    new PathSpec("%LOCALAPPDATA%\\Microsoft\\VSApplicationInsights", true, 1, null, null, null, 0, false)),
                Remediator = new QuarantineRemediator(true, LockingProcesses: VisualStudioProcesses, AllowPermanentDelete: true),
                LockingProcesses = VisualStudioProcesses,
                BaseConfidence = 75,
                EdgeCases = new[]
                {
                    "Skip when devenv.exe, MSBuild.exe, MSBuildTaskHost.exe, any ServiceHub.*.exe, VBCSCompiler.exe, PerfWatson2.exe, Microsoft.ServiceHub.Controller.exe or VSIXInstaller.exe is running; deleting ComponentModelCache under a running devenv crashes the next MEF composition.",
                    "Never touch Extensions\\, Settings\\, privateregistry.bin or CurrentSettings.vssettings of any instance folder.",
                    "Move CopilotIndices (re-indexed on the next solution open) only at balanced.",
                    "Move a whole orphan <ver>_<id> folder (its instanceId matches no vswhere -all -prerelease -products * instance and no %PROGRAMDATA%\\Microsoft\\VisualStudio\\Packages\\_Instances\\<id>) only at balanced, only after 30 days idle and only to the vault, since it holds the old instance's settings, private registry hive and extensions; Exp and RoslynDev suffixes are legitimate extension-development instances.",
                    "Leave %TEMP% items (MSBuildTemp*, VSFeedback*, VSTelem, VSRemoteControl, dd_*.log, vslogs) to windows.temp.user so nothing is counted twice; dd_*.log are wanted by Microsoft support for 24 hours after a failed install.",
                    "Template cache and CopilotIndices folder names vary across 17.x builds; size only the folders that exist.",
                    "VSApplicationInsights holds queued telemetry that Visual Studio recreates but can be locked by devenv or PerfWatson while running.",
                    ".templateengine, .dotnet\\toolResolverCache and .dotnet\\sdk-advertising are SDK-owned; template packages are removed only by the user with dotnet new uninstall.",
                },
            },
            new VectorDefinition
            {
                Id = "go.module-and-toolchain-cache",
                Name = "Go module cache",
                Description = "The Go module cache keeps every module version ever downloaded, extracted plus the zip in cache\\download, as read-only files and is never trimmed; since Go 1.21 whole Go toolchains of about 250 MB each land in the same cache. apps.dev.caches already handles the build cache. CydeLix moves the module cache to the vault so modules from private hosts that no longer exist can still be restored.",
                Domain = BloatDomain.Developer,
                Mode = BloatMode.Auto,
                Tier = RiskTier.Medium,
                MinAggressiveness = SafetyTier.Balanced,
                Remediation = BloatRemediation.Quarantine,
                Tool = "go env GOMODCACHE (location); vault move of the module cache",
                RequiresElevation = false,
                Reversible = true,
                Undo = "Restore from the vault. Anything not restored is downloaded again by the next go build through GOPROXY (proxy.golang.org caches every public version immutably).",
                Consent = "After this the next go build in each project downloads its modules again, and any auto-selected Go toolchain, which needs internet access. Modules from private hosts that no longer exist can only come back from the vault.",
                RestorePoint = RestorePointMode.Recent,
                ProtectedLocation = false,
                TypicalMinBytes = 500L << 20,
                TypicalMaxBytes = 15000L << 20,
                Sources = new[]
                {
                    "https://go.dev/ref/mod#module-cache",
                    "https://pkg.go.dev/cmd/go#hdr-Remove_object_files_and_cached_files",
                    "https://go.dev/doc/toolchain",
                },
                Icon = "package-2",
                ItemNoun = "module",
                Quick = false,
                Frequency = Frequency.Occasional,
                OsVersions = "Version-independent; toolchain downloads exist from Go 1.21",
                Detector = new ProbeDetector(ProbeKind.DevToolCaches, "go"),
                Remediator = new QuarantineRemediator(true, LockingProcesses: GoProcesses),
                LockingProcesses = GoProcesses,
                BaseConfidence = 60,
                EdgeCases = new[]
                {
                    "Measure only GOMODCACHE from go env GOMODCACHE (go.exe from PATH or %PROGRAMFILES%\\Go\\bin; read %APPDATA%\\go\\env when go.exe is missing before assuming %USERPROFILE%\\go\\pkg\\mod); never GOCACHE, which apps.dev.caches owns.",
                    "Route to the guided path when GOPRIVATE, GONOPROXY or GONOSUMDB is set, or GOPROXY contains 'direct' without proxy.golang.org; private modules may be unrecoverable.",
                    "Skip when go.exe, gopls.exe or dlv.exe is running.",
                    "Move the module cache as one whole-folder rename (works on read-only files); clear FILE_ATTRIBUTE_READONLY before a permanent delete of the vault copy.",
                    "Never run go clean -modcache automatically: it is an aggressive, explicit choice with no vault copy, all-or-nothing, and exits 1 when gopls or a build holds files.",
                    "Optionally move only the toolchain folders golang.org\\toolchain@v0.0.1-go<ver>.windows-<arch> plus their cache\\download\\golang.org\\toolchain\\@v entries; they download again on the next build of a go.mod with a higher go directive.",
                    "Extra SDKs from golang.org/dl under %USERPROFILE%\\sdk\\go<ver> are report-only.",
                    "GOFLAGS=-mod=vendor projects do not need the cache at all; a Dev Drive or custom GOPATH moves it, so always trust go env.",
                },
            },
        };
    }
}
