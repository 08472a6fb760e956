// Stand-in for the Aliyun OSS SDK, which can't be had here: PutObject sends the object over plain
// HTTP, PUT {endPoint}/{bucketName}/{key}, to a bucket server such as stubs/server.py. Only what
// MyAliyunOSS calls is here.
namespace Aliyun.OSS
{
    using System;
    using System.IO;
    using System.Net;
    using Aliyun.OSS.Common;

    public class OssClient
    {
        private readonly string endPoint;
        private readonly string securityToken;

        /// <summary>
        /// accessKeyId and accessKeySecret are ignored and the request goes out unsigned, unlike
        /// the Aliyun SDK, which signs each request with them.
        /// </summary>
        public OssClient(string endPoint, string accessKeyId, string accessKeySecret, string securityToken)
        {
            this.endPoint = endPoint.Contains("://") ? endPoint : "http://" + endPoint;
            this.securityToken = securityToken;
        }

        // Writes the stream in chunks, raising StreamTransferProgress after each; an error status throws OssException.
        public void PutObject(PutObjectRequest putObjectRequest)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endPoint.TrimEnd('/') + "/" + putObjectRequest.BucketName + "/" + putObjectRequest.Key);
            request.Method = "PUT";
            request.Headers["x-oss-security-token"] = securityToken;
            Stream content = putObjectRequest.Content;
            request.ContentLength = content.Length;
            request.AllowWriteStreamBuffering = false;
            using (Stream body = request.GetRequestStream())
            {
                byte[] chunk = new byte[8192];
                long transferred = 0;
                int read;
                while ((read = content.Read(chunk, 0, chunk.Length)) > 0)
                {
                    body.Write(chunk, 0, read);
                    transferred += read;
                    putObjectRequest.OnStreamTransferProgress(transferred, content.Length);
                }
            }
            try
            {
                request.GetResponse().Close();
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                throw new OssException(((int)response.StatusCode).ToString(), response.StatusDescription, response.Headers["x-oss-request-id"], request.RequestUri.Host);
            }
        }
    }

    public class PutObjectRequest
    {
        public PutObjectRequest(string bucketName, string key, Stream content)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }

        public event EventHandler<StreamTransferProgressArgs> StreamTransferProgress;

        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }

        internal void OnStreamTransferProgress(long transferredBytes, long totalBytes)
        {
            StreamTransferProgress?.Invoke(this, new StreamTransferProgressArgs(transferredBytes, totalBytes));
        }
    }

    public class StreamTransferProgressArgs : EventArgs
    {
        public StreamTransferProgressArgs(long transferredBytes, long totalBytes)
        {
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }

        public long TransferredBytes { get; }
        public long TotalBytes { get; }
    }
}

namespace Aliyun.OSS.Common
{
    using System;

    public class OssException : Exception
    {
        public OssException(string errorCode, string message, string requestId, string hostId) : base(message)
        {
            ErrorCode = errorCode;
            RequestId = requestId;
            HostId = hostId;
        }

        public string ErrorCode { get; }
        public string RequestId { get; }
        public string HostId { get; }
    }
}
