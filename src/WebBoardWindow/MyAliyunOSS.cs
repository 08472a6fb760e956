using Aliyun.OSS;
using Aliyun.OSS.Common;
using System;
using System.IO;
using System.Threading;

namespace WebBoardWindow
{
    /// <summary>
    /// Uploads each local file to an OSS bucket on its own background thread and reports
    /// progress and the final address, or the failure, to WebBoardForm.
    /// </summary>
    class MyAliyunOSS
    {
        static OssClient ossClient;

        static string bucketName = "lshaoschool";
        static string bucketUrl;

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
        /// Each upload's thread gets its own key and file path, so uploads may overlap.
        /// </summary>
        public static void UploadObject(string key, string fileToUpload)
        {
            if (ossClient == null) return;

            // A plain foreground thread, so a running upload keeps the process alive until it
            // finishes.
            Thread thread = new Thread(() => UploadObjectThread(key, fileToUpload));
            thread.Start();
        }

        private static void UploadObjectThread(string key, string fileToUpload)
        {
            try
            {
                // FileMode.Open throws if the file is missing; that error is caught below, logged
                // and reported to the form as a failed upload.
                using (var fs = File.Open(fileToUpload, FileMode.Open))
                {
                    var putObjectRequest = new PutObjectRequest(bucketName, key, fs);
                    putObjectRequest.StreamTransferProgress += (sender, args) => streamProgressCallback(key, args);
                    ossClient.PutObject(putObjectRequest);

                    WebBoardForm.uploadComplete(key, bucketUrl + key);
                }
                Console.WriteLine("Put object:{0} succeeded", key);
            }
            catch (OssException ex)
            {
                Console.WriteLine("Failed with error code: {0}; Error info: {1}. \nRequestID:{2}\tHostID:{3}",
                    ex.ErrorCode, ex.Message, ex.RequestId, ex.HostId);
                WebBoardForm.uploadFailed(key);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed with error info: {0}", ex.Message);
                WebBoardForm.uploadFailed(key);
            }
        }

        /// <summary>
        /// Runs on the upload thread, so WebBoardForm.uploadProgress must marshal any UI updates
        /// itself.
        /// </summary>
        private static void streamProgressCallback(string key, StreamTransferProgressArgs args)
        {
            Console.WriteLine("ProgressCallback - TotalBytes:{0}, TransferredBytes:{1}",
                args.TotalBytes, args.TransferredBytes);

            WebBoardForm.uploadProgress(key, args.TransferredBytes, args.TotalBytes);
        }
    }
}
