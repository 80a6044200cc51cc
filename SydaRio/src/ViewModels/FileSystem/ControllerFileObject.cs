/*
 * Represents a file or directory on the controller and fills its children from a remote directory
 * listing fetched through the communication object. ReadContents clears the existing children,
 * then adds one child node per listing entry. Both the clear and each add go through
 * FileSystemModel.DoDispatched. Each node's path is built by joining its parent's path and its own
 * name with "/". The model and communication objects are handed down unchanged to every child.
 */
using System.Collections.Generic;
using SydaRio.Communication;

namespace SydaRio.ViewModels.FileSystem
{
    public class ControllerFileObject : FileObject
    {
        private readonly ControllerFileSystemModel _model;
        private readonly IControllerCommunication _communication;

        public ControllerFileObject(ControllerFileObject parent, string path, ControllerFileSystemModel model, IControllerCommunication communication, bool? isDirectory) : base(parent, path, isDirectory)
        {
            _model = model;
            _communication = communication;
        }

        public override void ReadContents()
        {
            // The clear goes through DoDispatched like the adds below, but the listing call itself
            // runs outside it.
            FileSystemModel.DoDispatched(() =>
            {
                if (Children != null && Children.Count > 0)
                {
                    Children.Clear();
                }
            });

            // A null listing leaves the node with no children, and null entries are skipped.
            IEnumerable<RemoteDeviceDirEntry> entries = _communication.GetDirectoryContents(Path.Path);

            if (entries != null)
            {
                foreach(RemoteDeviceDirEntry entry in entries)
                {
                    if (entry != null)
                    {
                        // Each child takes its directory flag from the entry, which may be null
                        // because the parameter is bool?.
                        ControllerFileObject cfo = new ControllerFileObject(this, entry.Name, _model, _communication, entry.IsDirectory);
                        FileSystemModel.DoDispatched(() =>
                        {
                            Children.Add(cfo);
                        });
                    }
                }
            }
        }

        public override FilePath Path
        {
            get
            {
                // A root node's path is just its name.
                if (Parent == null)
                {
                    return new RemoteFilePath(Name);
                }
                else
                {
                    return new RemoteFilePath(CreatePath());
                }
            }
        }

        public string CreatePath()
        {
            // CreatePath reads Parent.Path, so it needs a non-null Parent, which Path guarantees
            // before calling it. A parent path ending in a backslash is first converted with
            // LocalFilePath.ToRemote. Example: parent "/data" and name "log.txt" give
            // "/data/log.txt", and parent "/data/" gives the same result without a doubled slash.
            string parentPath = Parent.Path.Path
                .EndsWith("\\")
                    ? (new LocalFilePath(Parent.Path.Path)).ToRemote().ToString()
                    : Parent.Path.Path;

            return parentPath.EndsWith("/")
                ? parentPath + Name
                : parentPath + "/" + Name;
        }

        public override FileObject CreateChild(string name, bool? isDirectory)
        {
            // The child is added to Children through DoDispatched and returned without querying
            // the controller.
            ControllerFileObject child = new ControllerFileObject(this, name, _model, _communication, isDirectory);
            FileSystemModel.DoDispatched(() =>
            {
                Children.Add(child);
            });
            return child;
        }
    }
}
