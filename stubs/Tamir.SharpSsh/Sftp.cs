// Stand-in for the SharpSSH library's Tamir.SharpSsh.Sftp, which no package registry serves:
// only the members FtpBatch calls, each handing its work to SSH.NET's SftpClient.
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Tamir.SharpSsh
{
    public class Sftp
    {
        private string m_host;
        private string m_username;
        private string m_password;
        private SftpClient m_client;

        public Sftp(string host, string username, string password)
        {
            m_host = host;
            m_username = username;
            m_password = password;
        }

        public bool Connected
        {
            get { return m_client != null && m_client.IsConnected; }
        }

        public void Connect(int port)
        {
            m_client = new SftpClient(m_host, port, m_username, m_password);
            m_client.Connect();
        }

        public void Close()
        {
            if (m_client != null)
                m_client.Dispose();
            m_client = null;
        }

        public void Put(string localFile, string remoteFile)
        {
            using (FileStream stream = File.OpenRead(localFile))
                m_client.UploadFile(stream, remoteFile, true);
        }

        public void Get(string remoteFile, string localFile)
        {
            using (FileStream stream = File.Create(localFile))
                m_client.DownloadFile(remoteFile, stream);
        }

        /// <summary>
        /// The names in path's folder that match its last part, where * and ? are wildcards and a
        /// part without them matches that one name; case-sensitive.
        /// </summary>
        public ArrayList GetFileList(string path)
        {
            int slash = path.LastIndexOf('/');
            string dir = slash < 0 ? "." : path.Substring(0, slash + 1);
            Regex pattern = new Regex("^" + Regex.Escape(path.Substring(slash + 1)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            ArrayList names = new ArrayList();
            foreach (ISftpFile file in m_client.ListDirectory(dir))
                if (pattern.IsMatch(file.Name))
                    names.Add(file.Name);
            return names;
        }

        public void Rename(string from, string to)
        {
            m_client.RenameFile(from, to);
        }

        public void Delete(string path)
        {
            m_client.DeleteFile(path);
        }

        public void Mkdir(string path)
        {
            m_client.CreateDirectory(path);
        }

        public void RmDir(string path)
        {
            m_client.DeleteDirectory(path);
        }

        public DateTime FileDateTime(string path)
        {
            return m_client.GetLastWriteTime(path);
        }
    }
}
