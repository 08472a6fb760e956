using Aliyun.OSS;
using Aliyun.OSS.Common;
using System;
using System.IO;
using System.Threading;

namespace WebBoardWindow
{
    /// <summary>
    /// Uploads one local file at a time to an OSS bucket on a background thread and reports
    /// progress and the final address to WebBoardForm.
    /// </summary>
    class MyAliyunOSS
    {
        static OssClient ossClient;

        static string bucketName = "lshaoschool";
        static string bucketUrl;

        static string currKey;
        static string currFileToUpload;

        /// <summary>
        /// Must run before UploadObject, which otherwise does nothing. The security token suggests
        /// temporary credentials, so call this again when the token is renewed.
        /// </summary>
        public static void initMyAliyunOSS(string accessKeyId, string accessKeySecret, string securityToken, string endPoint, string _bucketName, string _bucketUrl)
        {
            ossClient = new OssClient(endPoint, accessKeyId, accessKeySecret, securityToken);
            bucketName = _bucketName;
            bucketUrl = _bucketUrl;
        }

        /// <summary>
        /// Key and file path are kept in shared static fields. A second call before the first
        /// thread reads them redirects or mixes up the earlier upload.
        /// </summary>
        public static void UploadObject(string key, string fileToUpload)
        {
            if (ossClient == null) return;

            currKey = key;
            currFileToUpload = fileToUpload;

            // A plain foreground thread, so a running upload keeps the process alive until it
            // finishes.
            Thread thread = new Thread(UploadObjectThread);
            thread.Start();
        }

        private static void UploadObjectThread()
        {
            try
            {
                // FileMode.Open throws if the file is missing; that error is caught below and only
                // logged, and no completion is reported.
                using (var fs = File.Open(currFileToUpload, FileMode.Open))
                {
                    var putObjectRequest = new PutObjectRequest(bucketName, currKey, fs);
                    putObjectRequest.StreamTransferProgress += streamProgressCallback;
                    ossClient.PutObject(putObjectRequest);

                    WebBoardForm.uploadComplete(currKey, bucketUrl + currKey);
                }
                Console.WriteLine("Put object:{0} succeeded", currKey);
            }
            catch (OssException ex)
            {
                Console.WriteLine("Failed with error code: {0}; Error info: {1}. \nRequestID:{2}\tHostID:{3}",
                    ex.ErrorCode, ex.Message, ex.RequestId, ex.HostId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed with error info: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Runs on the upload thread, so WebBoardForm.uploadProgress must marshal any UI updates
        /// itself.
        /// </summary>
        private static void streamProgressCallback(object sender, StreamTransferProgressArgs args)
        {
            Console.WriteLine("ProgressCallback - TotalBytes:{0}, TransferredBytes:{1}",
                args.TotalBytes, args.TransferredBytes);

            WebBoardForm.uploadProgress(currKey, args.TransferredBytes, args.TotalBytes);
        }
    }
}
