/*
 * Stand-in for the Windows share broker, compiled only into the net10.0 flavor so the helper runs
 * off Windows. It holds just the members Program.cs calls. The activation comes from the command
 * line: "--share <path>..." is a ShareTarget activation of those paths (a folder becomes an
 * IStorageFolder, anything else an IStorageFile, and StorageItems is offered only when at least
 * one path is given); without "--share" it is a plain launch. Each Report call is printed to
 * standard error, so a run shows what the share sheet was told.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public static class AppInstance
    {
        public static IActivatedEventArgs GetActivatedEventArgs()
        {
            // Skip(1) drops the executable path so that only user arguments are searched.
            List<string> args = Environment.GetCommandLineArgs().Skip(1).ToList();
            // Arguments before the first --share are ignored, and every argument after it, even
            // one starting with --, is treated as a path.
            int share = args.IndexOf("--share");
            if (share < 0)
            {
                return new LaunchActivatedEventArgs();
            }

            // Each path is classed when activation is built: an existing directory becomes a
            // folder item, and any other path, including one that does not exist, becomes a file
            // item.
            List<IStorageItem> items = args.Skip(share + 1)
                .Select(path => System.IO.Directory.Exists(path)
                    ? (IStorageItem)new StorageFolder(path)
                    : new StorageFile(path))
                .ToList();
            // An empty list after --share still gives a ShareTarget activation, just with no
            // formats offered.
            return new ShareTargetActivatedEventArgs(new ShareOperation(new DataPackageView(items)));
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    /// <summary>
    /// Only these two kinds exist here, so a caller that checks for any other kind never matches.
    /// </summary>
    public enum ActivationKind
    {
        Launch = 0,
        ShareTarget = 4
    }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.Launch;
    }

    public sealed class ShareTargetActivatedEventArgs : IActivatedEventArgs
    {
        /// <summary>
        /// Internal, so within this assembly only AppInstance creates these arguments.
        /// </summary>
        internal ShareTargetActivatedEventArgs(ShareOperation operation)
        {
            ShareOperation = operation;
        }

        public ActivationKind Kind => ActivationKind.ShareTarget;
        public ShareOperation ShareOperation { get; }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public static class StandardDataFormats
    {
        public static string StorageItems => "StorageItems";
    }

    public sealed class DataPackageView
    {
        private readonly IReadOnlyList<IStorageItem> _items;

        internal DataPackageView(IReadOnlyList<IStorageItem> items)
        {
            _items = items;
            // Computed once from the item count and never changed afterwards, so Contains always
            // answers from this snapshot.
            AvailableFormats = items.Count > 0 ? new[] { StandardDataFormats.StorageItems } : Array.Empty<string>();
        }

        public IReadOnlyList<string> AvailableFormats { get; }

        public bool Contains(string formatId) => AvailableFormats.Contains(formatId);

        /// <summary>
        /// Returns an already completed task holding the list given at construction, so awaiting it
        /// never suspends.
        /// </summary>
        public Task<IReadOnlyList<IStorageItem>> GetStorageItemsAsync() => Task.FromResult(_items);
    }
}

namespace Windows.ApplicationModel.DataTransfer.ShareTarget
{
    public sealed class ShareOperation
    {
        internal ShareOperation(DataPackageView data)
        {
            Data = data;
        }

        public DataPackageView Data { get; }
        /// <summary>
        /// Always empty, since no quick link is ever chosen here.
        /// </summary>
        public string QuickLinkId => "";

        public void ReportStarted() => Report("ReportStarted");
        public void ReportDataRetrieved() => Report("ReportDataRetrieved");
        public void ReportCompleted() => Report("ReportCompleted");
        public void ReportError(string value) => Report("ReportError " + value);

        /// <summary>
        /// ReportError puts its value after a space on the same line.
        /// </summary>
        private static void Report(string line) => Console.Error.WriteLine("share: " + line);
    }
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    /// <summary>
    /// The file and folder kinds differ only by type, which callers can test with an is check.
    /// </summary>
    public interface IStorageFile : IStorageItem
    {
    }

    public interface IStorageFolder : IStorageItem
    {
    }

    internal class StorageItem : IStorageItem
    {
        internal StorageItem(string path)
        {
            // Path is made absolute against the current directory, and Name is its last segment
            // after one trailing separator is trimmed, so data\ gives data.
            Path = System.IO.Path.GetFullPath(path);
            Name = System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        }

        public string Name { get; }
        public string Path { get; }
    }

    internal sealed class StorageFile : StorageItem, IStorageFile
    {
        internal StorageFile(string path) : base(path)
        {
        }
    }

    internal sealed class StorageFolder : StorageItem, IStorageFolder
    {
        internal StorageFolder(string path) : base(path)
        {
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        /// <summary>
        /// Opens by the absolute Path, returns an already completed task, and leaves the stream for
        /// the caller to dispose.
        /// </summary>
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile file) =>
            Task.FromResult<Stream>(File.OpenRead(file.Path));
    }
}
