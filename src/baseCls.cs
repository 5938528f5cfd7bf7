/*
 * Holds the static settings the data classes share: INI access to ServiceConfig.ini in the
 * application directory through the kernel32 profile functions, a daily log writer, and the
 * connection strings. Connstring and Sys_Connstring start as the unformatted template with {0}–{3}
 * placeholders and are used as-is by the DAO classes whenever they connect.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;


namespace YC_MAV_stock.controller
{
    public class baseCls
    {
        #region 读取INI文件
        /// <summary>
        /// 写入INI文件
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filepath);
        /// <summary>
        /// 读取INI文件
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="def"></param>
        /// <param name="retval"></param>
        /// <param name="size"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retval, int size, string filePath);

        /// <summary>
        /// Reads into a 1024-character buffer, so longer values come back truncated; a missing
        /// section or key yields the empty default.
        /// </summary>
        public static string ReadValue(string Section, string key)
        {
            StringBuilder temp = new StringBuilder(1024);
            try
            {
                GetPrivateProfileString(Section, key, "", temp, 1024, baseCls.strFilePath);
            }
            catch (Exception e)
            {
                baseCls.write_log("读INI匹置错误：" + e.Message);
            }
            return temp.ToString();
        }
        /// <summary>
        /// Always writes under the "server" section, unlike ReadValue, which takes the section as a
        /// parameter.
        /// </summary>
        public static void WriterValue(string key, string val)
        {
            try
            {
                WritePrivateProfileString("server", key, val, baseCls.strFilePath);
            }
            catch (Exception e)
            {
                baseCls.write_log("写INI匹置错误：" + e.Message);
            }
        }
        #endregion
        #region 文件操作
        /// <summary>
        /// 写日志文件
        /// </summary>
        /// <param name="msg"></param>
        public static void write_log(string msg)
        {
            // The log path has no try/catch, so an I/O error propagates to the caller, including
            // from the catch blocks in the DAO classes that call this.
            string path = baseCls.currentdir + "log\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            msg = DateTime.Now.ToString("【HH:mm:ss:ffff】【清除工具】") + msg;
            // One file per day, named like 20240131.log; StreamWriter with append=true creates it
            // or appends to it.
            string logfile = path + DateTime.Now.ToString("yyyyMMdd") + ".log";
            using (StreamWriter outfile = new StreamWriter(logfile, true))
            {
                outfile.WriteLine(msg);
                outfile.Flush();
                outfile.Close();
            }
        }
        #endregion
        #region 数据库
        //服务器|用户名|密码|数据库
        public static string mod_Connstring = "data source={0};user id={1};password={2};initial catalog={3};Connect Timeout=30;Persist Security Info=True;Current Language=Simplified Chinese;";
        /// <summary>
        /// 账套库连接参数
        /// </summary>
        public static string Connstring = mod_Connstring;
        /// <summary>
        /// 公共数据连接参数
        /// </summary>
        public static string Sys_Connstring = mod_Connstring;
        #endregion
        #region 系统
        /// <summary>
        /// 当前目录
        /// </summary>
        public static string currentdir = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// 配置文件路径
        /// </summary>
        public static string strFilePath = baseCls.currentdir + "ServiceConfig.ini";
        #endregion
    }
}
