/*
 * Reads from the system database that baseCls.Sys_Connstring points to. One query returns the
 * account databases joined to account names; the other returns a fixed set of product modules with
 * their Chinese names. Both return a DataTable that stays empty when the query throws; the account
 * query also passes the error text out through msg.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace YC_MAV_stock.controller
{
    public class UFSystemDao
    {
        /// <summary>
        /// 用友system数据库连接
        /// </summary>
        public string sqlconstring
        { get => baseCls.Sys_Connstring; }

        #region 获取账套库
        /// <summary>
        /// 获取账套库
        /// </summary>
        /// <returns></returns>
        public static DataTable GetUFDataName(out string msg)
        {
            // msg is empty on success, so callers can test it to tell an error from an empty
            // table.
            msg = "";
            DataTable backdt = new DataTable("UA_AccountDatabase");
            using (SqlConnection conn1 = new SqlConnection(new UFSystemDao().sqlconstring))
            {
                try
                {
                    //用友账套与数据库关系全在ua_account上
                    string sql = "select d.cAcc_Id,cAcc_Name,cDatabase,iBeginYear from UA_AccountDatabase d left join UA_Account a on d.cAcc_Id=a.cAcc_Id and d.iBeginYear=a.iYear order by cAcc_Id asc;";//返回值可能为空nul
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    conn1.Open();
                    SqlDataAdapter sda = new SqlDataAdapter(cmd);
                    sda.Fill(backdt);
                }
                catch (Exception err)
                {
                    baseCls.write_log("获取用友DATA数据库，错误：" + err.Message);
                    msg = "获取账套，错误：" + err.Message;
                }
            }
            return backdt;
        }
        #endregion
        #region 获取产品信息
        /// <summary>
        /// 获取产品信息
        /// </summary>
        /// <returns></returns>
        public static DataTable GetUAsubsysbase()//返回值可能为空nul
        {
            DataTable backdt = new DataTable("ua_subsys_base");
            using (SqlConnection conn1 = new SqlConnection(new UFSystemDao().sqlconstring))
            {
                try
                {
                    // Only the twelve listed subsystem ids are returned, and localeid='zh-cn'
                    // keeps one name row per module.
                    string sql = "select cSub_Id,cSub_Name from ua_subsys_base where csub_id in('AR','Ap','FA','IA','SA','SC','CA','NB','NE','PM','WA','WM') and localeid='zh-cn' order by cSub_Id asc";//返回值可能为空nul
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    conn1.Open();
                    SqlDataAdapter sda = new SqlDataAdapter(cmd);
                    sda.Fill(backdt);
                }
                catch (Exception err)
                {
                    baseCls.write_log("获取用友产品信息模块，错误：" + err.Message);
                }
            }
            return backdt;
        }
        #endregion
    }
}
