// Stand-in for Microsoft.WindowsAzure.StorageClient: only the members XCmp calls. A container is a folder
// and a blob a file under the root folder named by the environment variable ZBACKUP_STORAGE.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsAzure
{
    public class StorageCredentialsAccountAndKey
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public enum BlobContainerPublicAccessType { Off }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    public interface IListBlobItem
    {
        Uri Uri { get; }
    }

    public class CloudBlobClient
    {
        public CloudBlobClient(string baseAddress, StorageCredentialsAccountAndKey credentials)
        {
        }

        public CloudBlobContainer GetContainerReference(string name)
        {
            string root = Environment.GetEnvironmentVariable("ZBACKUP_STORAGE");
            if (string.IsNullOrEmpty(root))
                throw new InvalidOperationException("ZBACKUP_STORAGE names no storage folder");
            return new CloudBlobContainer(Path.Combine(root, name));
        }
    }

    public class CloudBlobContainer
    {
        string dir;

        public CloudBlobContainer(string dir)
        {
            this.dir = dir;
        }

        public bool CreateIfNotExist()
        {
            if (Directory.Exists(dir))
                return false;
            Directory.CreateDirectory(dir);
            return true;
        }

        // A folder has no public access level: the permissions are accepted as they are.
        public void SetPermissions(BlobContainerPermissions permissions)
        {
        }

        public IEnumerable<IListBlobItem> ListBlobs()
        {
            List<IListBlobItem> list = new List<IListBlobItem>();
            foreach (string f in Directory.GetFiles(dir))
                list.Add(new CloudBlob(f));
            return list;
        }

        public CloudBlob GetBlobReference(string name)
        {
            return new CloudBlob(Path.Combine(dir, name));
        }
    }

    public class CloudBlob : IListBlobItem
    {
        string path;

        public CloudBlob(string path)
        {
            this.path = path;
        }

        public Uri Uri { get { return new Uri(path); } }

        public void UploadFile(string filename)
        {
            File.Copy(filename, path, true);
        }

        public void Delete()
        {
            // Deleting a blob that is not there does nothing here, because File.Delete ignores a
            // missing file; the storage client's Delete throws in that case, and DeleteIfExists is
            // the call that does not.
            File.Delete(path);
        }
    }
}
