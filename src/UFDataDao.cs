/*
 * Manages objects in the account database that baseCls.Connstring points to: it checks whether a
 * named object, inline function or trigger exists, and it installs or removes the
 * UJ_CurrentStockSelect_fun stock function and the YC_ST_MAV_stock trigger. The trigger on
 * MaterialAppVouchs queries the function at run time, so the function has to exist whenever a
 * request row is inserted or updated. Each Create method first calls its matching Drop, so
 * creating is repeatable. Every method opens its own connection, logs any exception through
 * baseCls.write_log and returns false or 0 instead of throwing. The DDL methods report progress
 * through the shared static back_value.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace YC_MAV_stock.controller
{
    /// <summary>
    /// Every method is static; the instance property exists only so the static methods can read the
    /// connection string through new UFDataDao().sqlconstring.
    /// </summary>
    public class UFDataDao
    {
        /// <summary>
        /// 用友Data数据库连接
        /// </summary>
        public string sqlconstring
        { get => baseCls.Connstring; }
        #region 检测表/视图/函数/触发器是否存在Data库
        /// <summary>
        /// 检测表/视图/函数/触发器是否存在Data库
        /// </summary>
        /// <param name="tabname">表名</param>
        /// <returns></returns>
        public static bool Table_isHave(string tabname)
        {
            // Stays false both when the object is absent and when the query throws, so callers
            // can't tell a missing object from a failed connection.
            bool backval = false;
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // object_id resolves any schema-scoped object (table, view, function, trigger
                    // and so on) and returns NULL when no object has that name, so the single row
                    // is checked for DBNull rather than for row existence.
                    string sql = "select object_id(@tabname);";//返回值可能为空nul
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    cmd.Parameters.AddWithValue("@tabname", tabname);
                    conn1.Open();
                    // CloseConnection closes the connection along with the reader; the enclosing
                    // using closes it again if Read or Close throws.
                    SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    if (dr.Read())
                    {
                        if (dr[0] != DBNull.Value)//有返回值
                        {
                            backval = true;
                        }
                    }
                    dr.Close();
                }
                catch (Exception err)
                {
                    baseCls.write_log("查询表名是否存在用友Data库，错误：" + err.Message);
                }
            }
            return backval;
        }
        /// <summary>
        /// 检测函数是否存在Data库
        /// </summary>
        /// <param name="funname">函数名</param>
        /// <returns></returns>
        public static bool Function_isHave(string funname)
        {
            bool backval = false;
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // type='IF' matches only inline table-valued functions, so a scalar or
                    // multi-statement function of the same name yields no row and the result stays
                    // false.
                    string sql = "SELECT name FROM sysobjects WHERE id=object_id(@funname) AND type='IF';";//返回值可能为空nul
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    cmd.Parameters.AddWithValue("@funname", funname);
                    conn1.Open();
                    SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    // This query returns no row at all when nothing matches, so Read returning
                    // false is the normal "absent" case here.
                    if (dr.Read())
                    {
                        if (dr[0] != DBNull.Value)//有返回值
                        {
                            backval = true;
                        }
                    }
                    dr.Close();
                }
                catch (Exception err)
                {
                    baseCls.write_log("检测函数是否存在用友Data库，错误：" + err.Message);
                }
            }
            return backval;
        }
        /// <summary>
        /// 检测触发器是否存在Data库
        /// </summary>
        /// <param name="triname">触发器名</param>
        /// <returns></returns>
        public static bool Trigger_isHave(string triname)
        {
            bool backval = false;
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // OBJECTPROPERTY(id,'IsTrigger')=1 limits the match to triggers; a table or
                    // function with this name returns no row.
                    string sql = "SELECT name FROM sysobjects WHERE id=object_id(@triname) AND OBJECTPROPERTY(id,N'IsTrigger')=1";//返回值可能为空nul
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    cmd.Parameters.AddWithValue("@triname", triname);
                    conn1.Open();
                    SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    if (dr.Read())
                    {
                        if (dr[0] != DBNull.Value)//有返回值
                        {
                            backval = true;
                        }
                    }
                    dr.Close();
                }
                catch (Exception err)
                {
                    baseCls.write_log("检测触发器是否存在用友Data库，错误：" + err.Message);
                }
            }
            return backval;
        }
        #endregion
        #region 创建/删除函数
        /// <summary>
        /// 创建UJ_CurrentStockSelect_fun函数
        /// </summary>
        /// <returns></returns>
        public static int Create_UJ_CurrentStockSelect_fun()
        {
            // Dropping first makes the create repeatable; the drop's result is overwritten by the
            // create result, or by 0 when the create fails.
            int r = 0;
            r = Drop_UJ_CurrentStockSelect_fun();
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // The function flattens current stock per warehouse, inventory and batch.
                    // iGroupType picks the auxiliary-unit rule: 0 gives no auxiliary unit and an
                    // iNum of 0 or NULL; 2 (floating rate) derives iExchRate as iQuantity/iNum,
                    // e.g. 120/10 = 12.00, and takes stored num fields; 1 (fixed rate) divides
                    // each quantity by CU_G.iChangRate, e.g. 120/12 = 10. WITH ENCRYPTION hides
                    // the definition text from the database catalog.
                    string sql = "create function UJ_CurrentStockSelect_fun() returns TABLE WITH ENCRYPTION " +
                        "return(SELECT CS.cExpirationdate,E1.enumname,W.cWhCode,W.cWhName,I.cInvCode,I.cInvAddCode,I.cInvName,I.cInvStd,I.cInvCCode,IC.cInvCName,CU_M.cComUnitName cInvM_Unit,CASE WHEN I.iGroupType=0 THEN NULL WHEN I.iGrouptype=2 THEN CU_A.cComUnitName WHEN I.iGrouptype=1 THEN CU_G.cComUnitName END cInvA_Unit,convert(nvarchar(38),convert(decimal(38,2),CASE WHEN I.iGroupType=0 THEN NULL WHEN I.iGroupType=2 THEN (CASE WHEN CS.iQuantity=0 OR CS.iNum=0 THEN NULL ELSE CS.iQuantity/CS.iNum END) WHEN I.iGroupType=1 THEN CU_G.iChangRate END)) iExchRate,Null cInvDefine1,Null cInvDefine2,Null cInvDefine3,CS.cFree1,Null cFree2,Null cFree3,Null cFree4,Null cFree5,Null cFree6,Null cFree7,Null cFree8,Null cFree9,Null cFree10,Null cInvDefine4,Null cInvDefine5,NULL cInvDefine6,Null cInvDefine7,Null cInvDefine8,Null cInvDefine9,Null cInvDefine10,Null cInvDefine11,Null cInvDefine12,Null cInvDefine13,Null cInvDefine14,Null cInvDefine15,Null cInvDefine16,cs.cBatch,cs.EnumName iSoTypeName,cs.csocode SOCode,cs.cdemandmemo,convert(nvarchar,cs.isoseq) iRowNo,cs.cvmivencode,v1.cvenabbname cvmivenname,isnull(E.enumname,N'') cMassUnitName,CS.dVDate,CS.dMdate,convert(varchar(20),CS.iMassDate) iMassDate,(iQuantity) iQtty,(CASE WHEN iGroupType=0 THEN 0 WHEN iGroupType=2 THEN ISNULL(iNum,0) WHEN iGroupType=1 THEN convert(float,iQuantity)/CU_G.iChangRate END) iNum,CASE WHEN CS.bStopFlag=1 OR CS.bGspStop=1 THEN iQuantity ELSE IsNull(fStopQuantity,0) END iStopQtty, CASE WHEN CS.bStopFlag=1 OR CS.bGspStop=1 THEN (CASE WHEN iGroupType=0 THEN 0 WHEN iGroupType=2 THEN ISNULL(iNum,0) WHEN iGroupType=1 THEN convert(float,iQuantity)/CU_G.iChangRate END) ELSE (CASE WHEN iGroupType=0 THEN 0 WHEN iGroupType=2 THEN ISNULL(fStopNum,0) WHEN iGroupType=1 THEN convert(float,fStopQuantity)/CU_G.iChangRate END) END iStopNum,(fInQuantity) fInQtty,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fInNum,0) WHEN iGroupType=1 THEN convert(float,fInQuantity)/CU_G.iChangRate END) fInNum,(fTransInQuantity) fTransInQtty,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fTransInNum,0) WHEN iGroupType=1 THEN convert(float,fTransInQuantity)/CU_G.iChangRate END) fTransInNum,(ISNULL(fInQuantity,0)+ISNULL(fTransInQuantity,0)) fInQttySum,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fInNum,0)+ISNULL(fTransInNum,0) WHEN iGroupType=1 THEN convert(float,(ISNULL(fInQuantity,0)+ISNULL(fTransInQuantity,0)))/CU_G.iChangRate END) fInNumSum,(fOutQuantity) fOutQtty,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fOutNum,0) WHEN iGroupType=1 THEN convert(float,fOutQuantity)/CU_G.iChangRate END) fOutNum,CS.cBatchProperty1,CS.cBatchProperty2,CS.cBatchProperty3,CS.cBatchProperty4,CS.cBatchProperty5,CS.cBatchProperty6,CS.cBatchProperty7,CS.cBatchProperty8,CS.cBatchProperty9,CS.cBatchProperty10, (fTransOutQuantity) fTransOutQtty,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fTransOutNum,0) WHEN iGroupType=1 THEN convert(float,fTransOutQuantity)/CU_G.iChangRate END) fTransOutNum,(ISNULL(fOutQuantity,0)+ISNULL(fTransOutQuantity,0)) AS fOutQttySum,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fOutNum,0)+ISNULL(fTransOutNum,0) WHEN iGroupType=1 THEN convert(float,(ISNULL(fOutQuantity,0)+ISNULL(fTransOutQuantity,0)))/CU_G.iChangRate END) fOutNumSum,(fDisableQuantity) fDisableQtty,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(fDisableNum,0) WHEN iGroupType=1 THEN convert(float,fDisableQuantity)/CU_G.iChangRate END) fDisableNum,(ipeqty) fpeqty,(CASE WHEN iGroupType=0 THEN NULL WHEN iGroupType=2 THEN ISNULL(ipenum,0) WHEN iGroupType=1 THEN convert(float,ipeqty)/CU_G.iChangRate END) fpenum,(CASE WHEN bInvBatch=1 THEN CASE WHEN bStopFlag=1 OR bGSPStop=1 THEN 0 ELSE ISNULL(iQuantity,0)-IsNull(fStopQuantity,0) END+ISNULL(fInQuantity,0)-ISNULL(fOutQuantity,0) ELSE CASE WHEN bStopFlag=1 OR bGSPStop=1 THEN 0 ELSE ISNULL(iQuantity,0)-IsNull(fStopQuantity,0) END+ISNULL(fInQuantity,0)-ISNULL(fOutQuantity,0) END) fAvailQtty,dLastCheckDate,(CASE WHEN iGroupType=0 THEN 0 WHEN iGroupType=2 THEN CASE WHEN bInvBatch=1 THEN CASE WHEN bStopFlag=1 OR bGSPStop=1 THEN 0 ELSE ISNULL(iNum,0)-IsNull(fStopNum,0) END+ISNULL(fInNum,0)-ISNULL(fOutNum,0) ELSE CASE WHEN bStopFlag=1 OR bGSPStop=1 THEN 0 ELSE ISNULL(iNum,0)-IsNull(fStopNum,0) END +ISNULL(fInNum,0)-ISNULL(fOutNum,0) END WHEN iGroupType=1 THEN convert(float,(CASE WHEN bInvBatch=1 THEN CASE WHEN bStopFlag=1 OR bGSPStop=1 THEN 0 ELSE ISNULL(iQuantity,0)-IsNull(fStopQuantity,0) END+ISNULL(fInQuantity,0)-ISNULL(fOutQuantity,0) ELSE CASE WHEN bStopFlag=1 OR bGSPStop=1 THEN 0 ELSE ISNULL(iQuantity,0)-IsNull(fStopQuantity,0) END+ISNULL(fInQuantity,0)-ISNULL(fOutQuantity,0) END))/CU_G.iChangRate ELSE NULL END) fAvailNum FROM v_ST_currentstockForReport CS inner join dbo.Inventory I ON I.cInvCode=CS.cInvCode left join dbo.InventoryClass IC ON IC.cInvCCode=I.cInvCCode LEFT OUTER JOIN dbo.ComputationUnit CU_G ON I.cSTComUnitCode =CU_G.cComUnitCode LEFT OUTER JOIN dbo.ComputationUnit CU_A ON I.cAssComUnitCode = CU_A.cComunitCode LEFT OUTER JOIN dbo.ComputationUnit CU_M ON I.cComUnitCode=CU_M.cComunitCode LEFT OUTER JOIN dbo.Warehouse W ON CS.cWhCode=W.cWhCode LEFT OUTER JOIN dbo.factory ON w.cfactorycode=factory.cfactorycode left join vendor v1 on v1.cvencode=cs.cvmivencode left join v_aa_enum E1 on E1.enumcode=ISNULL(cs.iExpiratDateCalcu,0) and E1.enumtype=N'SCM.ExpiratDateCalcu' LEFT OUTER JOIN dbo.v_aa_enum E with (nolock) on E.enumcode=convert(nchar,CS.cMassUnit) and E.enumType=N'ST.MassUnit');";
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    conn1.Open();
                    // The command runs asynchronously only so this thread can advance back_value
                    // while it waits; the method still blocks until the statement finishes.
                    IAsyncResult iar = cmd.BeginExecuteNonQuery();
                    back_value = 0;
                    // back_value rises by 1 every 100 ms. After 101 it drops back to 90, so a long
                    // run cycles between 90 and 100. After 3 seconds it reads about 30.
                    while (!iar.IsCompleted)
                    {
                        back_value++;
                        if (back_value > 100) { back_value = 90; }
                        System.Threading.Thread.Sleep(100);
                    }
                    // For DDL the affected-row count is normally -1; a failure returns 0 and its
                    // error goes to the log.
                    r = cmd.EndExecuteNonQuery(iar);
                    // 100 marks completion; the field isn't reset on the exception path, so after
                    // a failure it keeps its last loop value.
                    back_value = 100;
                }
                catch (Exception err)
                {
                    baseCls.write_log("创建UJ_CurrentStockSelect_fun函数，错误：" + err.Message);
                    // This also overwrites the drop result, so 0 here can mean either that the
                    // create failed or that it succeeded with a count of 0.
                    r = 0;
                }
            }
            return r;
        }
        /// <summary>
        /// Shared by all four DDL methods and by any caller polling progress; each call resets it
        /// to 0, so overlapping calls overwrite each other's progress.
        /// </summary>
        public static int back_value = 0;
        /// <summary>
        /// 删除UJ_CurrentStockSelect_fun函数
        /// </summary>
        /// <returns></returns>
        public static int Drop_UJ_CurrentStockSelect_fun()
        {
            int r = 0;
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // The EXISTS guard turns the drop into a no-op when the function is absent;
                    // the tab is only the whitespace separating begin from DROP.
                    string sql = "IF (EXISTS(SELECT * FROM sysobjects WHERE id=object_id(N'UJ_CurrentStockSelect_fun') AND type='IF')) begin" +
                            "\tDROP FUNCTION UJ_CurrentStockSelect_fun; end";
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    conn1.Open();
                    IAsyncResult iar = cmd.BeginExecuteNonQuery();
                    back_value = 0;
                    while (!iar.IsCompleted)
                    {
                        back_value++;
                        if (back_value > 100) { back_value = 90; }
                        System.Threading.Thread.Sleep(100);
                    }
                    // EndExecuteNonQuery rethrows any server error, which reaches the catch; r
                    // then keeps its initial 0.
                    r = cmd.EndExecuteNonQuery(iar);
                    back_value = 100;
                }
                catch (Exception err)
                {
                    baseCls.write_log("删除UJ_CurrentStockSelect_fun函数，错误：" + err.Message);
                }
            }
            return r;
        }
        #endregion
        #region 创建/删除触发器
        /// <summary>
        /// 创建YC_ST_MAV_stock触发器
        /// </summary>
        /// <returns></returns>
        public static int Create_YC_ST_MAV_stock()
        {
            int r = 0;
            // As with the function, the drop result is discarded once the create runs.
            r = Drop_YC_ST_MAV_stock();
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // AFTER INSERT,UPDATE: the trigger reads cInvCode, cWhCode, iQuantity and row
                    // keys from inserted. With a warehouse it sums iqtty and favailqtty from the
                    // function for that inventory and warehouse. Without one it sums them across
                    // all warehouses. It also totals iQuantity of other open request rows (AutoID
                    // differs, cBCloser empty). An empty inventory code raises "enter inventory
                    // code" at severity 16. With no stock rows, GROUP BY returns nothing, so the
                    // zeros set just before stay in place.
                    string sql = "create TRIGGER YC_ST_MAV_stock ON MaterialAppVouchs WITH ENCRYPTION AFTER INSERT,UPDATE AS" +
                        " declare @AutoID int,@irowno int,@cInvCode nvarchar(60),@cWhCode nvarchar(10),@iQuantity decimal(30,10);" +
                        " declare @out_iqtty decimal(30,10) ,@out_favailqtty decimal(30,10); declare @real_favailqtty decimal(30,10),@to_iQuantity decimal(30,10);" +
                        " declare @out_msg nvarchar(200),@cur_favailqtty decimal(30,10);BEGIN select @AutoID=AutoID,@irowno=irowno,@cInvCode=cInvCode,@cWhCode=cWhCode,@iQuantity=iQuantity from inserted;" +
                        "select @out_iqtty=0,@out_favailqtty=0; if isnull(@cWhCode,'')<>'' and isnull(@cInvCode,'')<>'' begin select @out_iqtty=ISNULL(SUM(iqtty),0),@out_favailqtty=ISNULL(SUM(favailqtty),0) from UJ_CurrentStockSelect_fun() where cInvCode=@cInvCode and cWhCode=@cWhCode GROUP BY cInvCode;" +
                        "select @to_iQuantity=isnull(sum(iQuantity),0) from MaterialAppVouchs where AutoID<>@AutoID and isnull(cBCloser,'')='' and cInvCode=@cInvCode and cWhCode=@cWhCode; end" +
                        " else if ISNULL(@cWhCode,'')='' and isnull(@cInvCode,'')<>'' begin select @out_iqtty=ISNULL(SUM(iqtty),0),@out_favailqtty=ISNULL(SUM(favailqtty),0) from UJ_CurrentStockSelect_fun() where cInvCode=@cInvCode GROUP BY cInvCode;" +
                        "select @to_iQuantity=isnull(sum(iQuantity),0) from MaterialAppVouchs where AutoID<>@AutoID and isnull(cBCloser,'')='' and cInvCode=@cInvCode; end else begin raiserror('请输入存货编码！',16,1) end" +
                        " set @real_favailqtty=@out_favailqtty - @to_iQuantity;set @cur_favailqtty=@real_favailqtty - @iQuantity; if @cur_favailqtty<0 begin" +
                        " set @out_msg='第'+ cast(@irowno as varchar) +'行存货编码：'+ @cInvCode +'，现存量为：' + cast(cast(@out_iqtty as float) as varchar) + '，可用量为：'+ cast(cast(@real_favailqtty as float) as varchar) +'，超可用量：'+ cast(cast(@cur_favailqtty as float) as varchar) +'，不允许申请！'" +
                        " raiserror(@out_msg,16,1);end" +
                        " END";
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    conn1.Open();
                    IAsyncResult iar = cmd.BeginExecuteNonQuery();
                    back_value = 0;
                    while (!iar.IsCompleted)
                    {
                        back_value++;
                        if (back_value > 100) { back_value = 90; }
                        System.Threading.Thread.Sleep(100);
                    }
                    // EndExecuteNonQuery rethrows server-side errors, so a failed create reaches
                    // the catch, which sets r to 0.
                    r = cmd.EndExecuteNonQuery(iar);
                    back_value = 100;
                }
                catch (Exception err)
                {
                    baseCls.write_log("创建YC_ST_MAV_stock触发器，错误：" + err.Message);
                    r = 0;
                }
            }
            return r;
        }
        /// <summary>
        /// 删除YC_ST_MAV_stock触发器
        /// </summary>
        /// <returns></returns>
        public static int Drop_YC_ST_MAV_stock()
        {
            int r = 0;
            using (SqlConnection conn1 = new SqlConnection(new UFDataDao().sqlconstring))
            {
                try
                {
                    // The guard checks the trigger property, so the drop runs only when a trigger
                    // of this name exists; otherwise the batch does nothing.
                    string sql = "IF (EXISTS(SELECT * FROM sysobjects WHERE id=object_id(N'YC_ST_MAV_stock') AND OBJECTPROPERTY(id, N'IsTrigger')=1)) begin" +
                            " DROP TRIGGER YC_ST_MAV_stock;end";
                    SqlCommand cmd = new SqlCommand(sql, conn1);
                    conn1.Open();
                    IAsyncResult iar = cmd.BeginExecuteNonQuery();
                    back_value = 0;
                    while (!iar.IsCompleted)
                    {
                        back_value++;
                        if (back_value > 100) { back_value = 90; }
                        System.Threading.Thread.Sleep(100);
                    }
                    r = cmd.EndExecuteNonQuery(iar);
                    back_value = 100;
                }
                catch (Exception err)
                {
                    // r isn't reset here, but no assignment precedes the failure point, so it is
                    // still 0.
                    baseCls.write_log("删除YC_ST_MAV_stock触发器，错误：" + err.Message);
                }
            }
            return r;
        }
        #endregion
    }
}
