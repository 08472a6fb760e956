/*
 * Chooses one of five fixed tables of interface strings from a requested language code and
 * WebBoardForm.Country, then serves lookups from it by key. setLanguageName must run before
 * getValue returns any text: it first forces the code to zh-CN, en-US or ms-MY, then fills a new
 * dictionary, and getValue only reads that dictionary. Country decides both the fallback language
 * and which set of tables is used, so a change to it takes effect only on the next setLanguageName
 * call. Every table holds the same nineteen keys.
 */
using System;
using System.Collections.Generic;

namespace WebBoardWindow
{
    /// <summary>
    /// All state is static, so the chosen language and its table are shared by every caller in the
    /// process.
    /// </summary>
    class LanguageManage
    {
        /// <summary>
        /// Public and writable, but assigning it directly does not rebuild languageJson; only
        /// setLanguageName keeps the two in step. Before the first call it reads zh-CN while
        /// getValue still returns empty strings.
        /// </summary>
        public static string languageName = "zh-CN";
        /// <summary>
        /// Stays null until setLanguageName first runs; getValue treats null as an empty table.
        /// </summary>
        private static Dictionary<string, string> languageJson = null;

        /// <summary>
        /// Replaces the whole table on every call, so calling it again with another code switches
        /// all later lookups at once.
        /// </summary>
        public static void setLanguageName(string language)
        {
            languageName = language;

            // The comparison is exact and case-sensitive, so "en-us", "zh-TW" and null all fall
            // back. For example, null becomes en-US when Country is 2 and zh-CN when Country is 1.
            if (languageName == null || (!languageName.Equals("zh-CN") && !languageName.Equals("en-US") && !languageName.Equals("ms-MY")))
            {
                if(WebBoardForm.Country == 1)
                {
                    languageName = "zh-CN";
                }
                else
                {
                    languageName = "en-US";
                }
            }

            // A new dictionary is needed on each call because Dictionary.Add throws on a key that
            // is already present, so refilling the old one would fail at the first Add.
            languageJson = new Dictionary<string, string>();

            // Country is read again here. ms-MY passes the check above, but when Country is 1 it
            // falls to the else branch below and gets the English table, while languageName still
            // reads ms-MY.
            if (WebBoardForm.Country == 1)
            {
                if (languageName.Equals("zh-CN"))
                {
                    languageJson.Add("titleText", "bravivia");
                    languageJson.Add("connectError", "服务器连接失败，请确认网络状态是否连接，是否重试？");
                    languageJson.Add("connectButton", "是");
                    languageJson.Add("connectCancel", "否");
                    languageJson.Add("fullScreenHint", "inkWord正在共享你的屏幕");
                    languageJson.Add("fullScreenButton", "截屏");
                    languageJson.Add("fullScreenCancel", "关闭");
                    languageJson.Add("updateMessage", "发现新版本，立即下载更新吗？");
                    languageJson.Add("updateButton", "更新");
                    languageJson.Add("updateCancel", "取消");
                    languageJson.Add("updateWindowHint", "即将自动打开下载，如果没有开始下载，请复制下面地址并用浏览器打开以下载安装程序：");
                    languageJson.Add("updateWindowHintButton", "继续");
                    // The line break is a literal CR LF inside the string; the English tables keep
                    // both sentences on one line, and the Malay table breaks as this one does.
                    languageJson.Add("updateWindowCompleteHint", "点击确定：退出当前程序，请先卸载旧版本，然后安装新版本程序；\r\n点击取消：继续使用旧版本");
                    languageJson.Add("updateWindowCompleteButton", "确定");
                    languageJson.Add("ImageSave", "图片已保存到");
                    languageJson.Add("VideoFile", "视频文件");
                    languageJson.Add("Uploading", "正在上传");
                    languageJson.Add("UploadSuccess", "上传成功");
                    languageJson.Add("UploadFailed", "上传失败");
                }
                else
                {
                    languageJson.Add("titleText", "bravivia（inkWord）"); 
                    languageJson.Add("connectError", "Failed to connect inkWord server, please check the network connection. Do you want to retry?");
                    languageJson.Add("connectButton", "Yes");
                    languageJson.Add("connectCancel", "No");
                    languageJson.Add("fullScreenHint", "inkWord is sharing your screen");
                    languageJson.Add("fullScreenButton", "Screenshot");
                    languageJson.Add("fullScreenCancel", "Close");
                    languageJson.Add("updateMessage", "New update found, do you wish to update?");
                    languageJson.Add("updateButton", "Update");
                    languageJson.Add("updateCancel", "Cancel");
                    languageJson.Add("updateWindowHint", "Start downloading. if not working, copy and paste the below link to web browser to download: "); 
                    languageJson.Add("updateWindowHintButton", "Next");
                    languageJson.Add("updateWindowCompleteHint", "Click Confirm: Exit current application, please uninstall old version before reinstall new version; Click Cancel: Continue using old version.");
                    languageJson.Add("updateWindowCompleteButton", "OK");
                    languageJson.Add("ImageSave", "The picture has been saved to");
                    languageJson.Add("VideoFile", "Video File");
                    languageJson.Add("Uploading", "Uploading");
                    languageJson.Add("UploadSuccess", "Upload successfully!");
                    languageJson.Add("UploadFailed", "Upload failed!");
                }
            }
            else
            {
                // When Country is not 1 there is one table per supported code.
                if (languageName.Equals("zh-CN"))
                {
                    languageJson.Add("titleText", "Noosphere");
                    languageJson.Add("connectError", "连接Noosphere失败，请确认网络状态是否连接，是否重试？");
                    languageJson.Add("connectButton", "是");
                    languageJson.Add("connectCancel", "否");
                    languageJson.Add("fullScreenHint", "Noosphere正在共享你的屏幕");
                    languageJson.Add("fullScreenButton", "截屏");
                    languageJson.Add("fullScreenCancel", "关闭");
                    languageJson.Add("updateMessage", "发现新版本，立即下载更新吗？");
                    languageJson.Add("updateButton", "更新");
                    languageJson.Add("updateCancel", "取消");
                    languageJson.Add("updateWindowHint", "即将自动打开下载，如果没有开始下载，请复制下面地址并用浏览器打开以下载安装程序：");
                    languageJson.Add("updateWindowHintButton", "继续");
                    languageJson.Add("updateWindowCompleteHint", "点击确定：退出当前程序，请先卸载旧版本，然后安装新版本程序；\r\n点击取消：继续使用旧版本");
                    languageJson.Add("updateWindowCompleteButton", "确定");
                    languageJson.Add("ImageSave", "图片已保存到");
                    languageJson.Add("VideoFile", "视频文件");
                    languageJson.Add("Uploading", "正在上传");
                    languageJson.Add("UploadSuccess", "上传成功");
                    languageJson.Add("UploadFailed", "上传失败");
                }
                else if(languageName.Equals("en-US"))
                {
                    languageJson.Add("titleText", "Noosphere"); 
                    languageJson.Add("connectError", "Failed to connect Noosphere server, please check the network connection. Do you want to retry?");
                    languageJson.Add("connectButton", "Yes");
                    languageJson.Add("connectCancel", "No");
                    languageJson.Add("fullScreenHint", "Noosphere is sharing your screen");
                    languageJson.Add("fullScreenButton", "Screenshot");
                    languageJson.Add("fullScreenCancel", "Close");
                    languageJson.Add("updateMessage", "New update found, do you wish to update?");
                    languageJson.Add("updateButton", "Update");
                    languageJson.Add("updateCancel", "Cancel");
                    languageJson.Add("updateWindowHint", "Start downloading. if not working, copy and paste the below link to web browser to download: "); 
                    languageJson.Add("updateWindowHintButton", "Next");
                    languageJson.Add("updateWindowCompleteHint", "Click Confirm: Exit current application, please uninstall old version before reinstall new version; Click Cancel: Continue using old version.");
                    languageJson.Add("updateWindowCompleteButton", "OK");
                    languageJson.Add("ImageSave", "The picture has been saved to");
                    languageJson.Add("VideoFile", "Video File");
                    languageJson.Add("Uploading", "Uploading");
                    languageJson.Add("UploadSuccess", "Upload successfully!");
                    languageJson.Add("UploadFailed", "Upload failed!");
                }
                else if (languageName.Equals("ms-MY"))
                {
                    languageJson.Add("titleText", "Noosphere");
                    languageJson.Add("connectError", "Gagal menyambung server Noosphere, sila semak sambungan rangkaian. Adakah anda mahu mencuba semula?");
                    languageJson.Add("connectButton", "Ya");
                    languageJson.Add("connectCancel", "Tidak");
                    languageJson.Add("fullScreenHint", "Noosphere berkongsi skrin anda");
                    languageJson.Add("fullScreenButton", "Tangkapan Skrin");
                    languageJson.Add("fullScreenCancel", "Keluar");
                    languageJson.Add("updateMessage", "Kemas kini baru dijumpai, adakah anda ingin mengemas kini?");
                    languageJson.Add("updateButton", "Kemas Kini");
                    languageJson.Add("updateCancel", "Batal");
                    languageJson.Add("updateWindowHint", "Mula memuat turun. jika tidak berfungsi, salin dan tampal pautan di bawah ke pelayar web untuk dimuat turun: ");
                    languageJson.Add("updateWindowHintButton", "Teruskan");
                    languageJson.Add("updateWindowCompleteHint", "Klik OK: Keluar aplikasi semasa, sila nyahpasang versi lama sebelum memasang semula versi baru; \r\nKlik Batal: Teruskan menggunakan versi lama.");
                    languageJson.Add("updateWindowCompleteButton", "OK");
                    // Unlike the Chinese and English ImageSave strings, this one ends with a colon
                    // and a space.
                    languageJson.Add("ImageSave", "Gambar disimpan dalam: ");
                    languageJson.Add("VideoFile", "Fail Video");
                    languageJson.Add("Uploading", "Memuat Naik");
                    languageJson.Add("UploadSuccess", "Muat naik berjaya!");
                    languageJson.Add("UploadFailed", "Muat naik gagal!");
                }
            }
        }

        /// <summary>
        /// Returns the text for key from the current table, or an empty string when setLanguageName
        /// has not run yet or the key is absent. Keys compare case-sensitively, so "imagesave"
        /// misses. Once the table exists, a null key makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static string getValue(string key)
        {
            if (languageJson != null && languageJson.ContainsKey(key))
            {
                return languageJson[key];
            }

            // The result is empty rather than null, so it can be displayed or concatenated without
            // a null check.
            return "";
        }
    }
}
