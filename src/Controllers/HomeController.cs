/*
 * Serves authenticated pages for forwarding OPD and PCU drug orders to external drug stores
 * through the INHSOWebService client, and for tracking them. Every query is built as a SQL string
 * and run through IDbConnect, with user input passed through Esc first. The usual path is
 * FindOrderOpd to list a day's orders, OrderInfo or OrderInfo2 to show one order, then SendOrder
 * or SendOrder2 to post it. A successful send inserts a row into hos_hist.drug_tohome_logs, which
 * Index later rechecks remotely and Report lists.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using JalneTix.Models;
using JalneTix.Services;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Linq;
using System.Security.Claims;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;

namespace JalneTix.Controllers
{
    /// <summary>
    /// Class-level authorization applies to every action below, including Error and Logout, since
    /// none of them opts out.
    /// </summary>
    [Authorize]
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        /// <summary>
        /// Remote order client, used for authentication, sending orders, dispensing checks and the
        /// remote order list.
        /// </summary>
        private readonly INHSOWebService _nhso;
        /// <summary>
        /// Every SQL string in this controller goes through this object: reads come back as a
        /// DataTable and writes go through ExcuteSQL.
        /// </summary>
        private readonly IDbConnect _condb;

        public HomeController(ILogger<HomeController> logger,IDbConnect condb, INHSOWebService nhso)
        {
            _logger = logger;
            _condb = condb;
            _nhso = nhso;
        }

        /// <summary>
        /// Turns null into an empty string so any bound value can be concatenated, and otherwise
        /// escapes it with MySqlHelper.EscapeString for use inside a single-quoted SQL literal. It
        /// adds no quotes itself, so each call site wraps the result in quotes.
        /// </summary>
        private static String Esc(String value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Returns the view at once. The dispensing check below runs on a thread-pool task that the
        /// request never waits for, so its results and exceptions never reach this response.
        /// </summary>
        public IActionResult Index()
        {
            //check drug dispensing
            Task.Run(()=>{
                _logger.LogInformation("RunTask on Index.");
                // Only log rows still marked dispensing '0' are rechecked. Once a row is set to
                // '1', this loop never queries it again.
                String sql = "SELECT * FROM hos_hist.`drug_tohome_logs` WHERE dispensing = '0';";
                 DataTable dt = _condb.GetData(sql);
                 foreach (DataRow rs in dt.Rows)
                 {
                     _logger.LogInformation("CheckDispensing : " + rs["orderno"].ToString());
                     JObject objOrder = _nhso.CheckDispensing(rs["orderno"].ToString());
                     // A non-empty data array in the remote reply counts as dispensed, while an
                     // empty array leaves the row at '0' for the next Index visit. The reply must
                     // contain a data key, or this line throws and ends the loop.
                     if(objOrder["data"].ToArray().Count() > 0){
                         //update dispensing
                         try
                         {
                             // Matches on orderno alone, so every log row with that number is
                             // marked.
                             _condb.ExcuteSQL("UPDATE hos_hist.drug_tohome_logs SET dispensing = '1' WHERE orderno = '" + Esc(rs["orderno"].ToString()) + "';");
                         }
                         catch (System.Exception ex)
                         {
                             // A failed update is only logged and the loop moves on; the line
                             // after the catch still logs the update either way.
                             _logger.LogInformation("Check Erroro : " + ex.Message);
                         }
                         _logger.LogInformation("Update Dispensing : " + rs["orderno"].ToString());
                     }
                 }
            });
            return View();
        }

        /// <summary>
        /// Loads every drug store, active or not, for the settings page. DeleteStore and SaveStore
        /// both redirect back here.
        /// </summary>
        public IActionResult Setting()
        {
             DataTable dt = _condb.GetData("SELECT * FROM hos.`drug_store`");
            ViewData["data"] = dt;
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteStore(String storeId)
        {
            // Deletes all rows whose code equals storeId. An unknown id deletes nothing and still
            // redirects.
            _condb.ExcuteSQL("DELETE FROM hos.`drug_store` WHERE `code` = '" + Esc(storeId) + "'");
            return RedirectToAction("Setting");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveStore(StoreDrug data)
        {
            // Each column takes the matching StoreDrug property, and null properties are stored as
            // empty strings through Esc. The active column is not set here, so whether a new store
            // appears in the OrderInfo store lists (which filter on active = '1') depends on that
            // column's default.
            String sql = "INSERT INTO `hos`.`drug_store`(`code`, `name`, `address`, `email`, `phone`, `tambon`, `amphur`, `province`, `zipcode`, `user_contact`) VALUES ('" + Esc(data.StoreId) + "', '" + Esc(data.StoreName) + "', '" + Esc(data.Address) + "', '" + Esc(data.Email) + "', '" + Esc(data.Phone) + "', '" + Esc(data.Tambon) + "', '" + Esc(data.Amphur) + "', '" + Esc(data.Province) + "', '" + Esc(data.ZipCode) + "', '" + Esc(data.UserContact) + "')";
            _condb.ExcuteSQL(sql);
            return RedirectToAction("Setting");
        }
        /// <summary>
        /// Lists the given day's orders from both the OPD and PCU tables, and UNION merges them
        /// while dropping identical rows. Each scalar subquery adds a display column: class name,
        /// status name, summed drug price (NULL when the order has no drug lines) and the store
        /// name from the send log (NULL until sent). Each subquery must match at most one row, or
        /// MySQL rejects the whole query. hn values starting with 'x' are left out.
        /// </summary>
        public IActionResult FindOrderOpd(DateTime orderdate)
        {
            String cmd = "SELECT d.regdate,d.hn,d.frequency,d.orderno,o.fullname,(SELECT s.`Name` FROM hos.insclasses s WHERE s.`code` = d.ptclass_order)'ptclass',(SELECT h.`name` FROM hos.status_other h WHERE h.`code` = d.status_drug)'order_status',(SELECT sum(g.price) FROM opd.drug_order_opd g WHERE g.regdate = d.regdate and g.hn = d.hn and g.frequency = d.frequency and g.orderno = d.orderno)'totalPrice',(SELECT l.store_name FROM hos_hist.drug_tohome_logs l WHERE l.regdate = d.regdate and l.hn = d.hn and l.frequency = d.frequency and l.orderno = d.orderno)'drug_store' FROM opd.`order_opd` d LEFT JOIN opd.opd o on d.regdate = o.regdate and d.hn = o.hn and d.frequency = o.frequency WHERE d.regdate = '" + Utils.DateToSQLformat(orderdate) + "' and LEFT(d.hn,1) != 'x' union SELECT d.regdate,d.hn,d.frequency,d.orderno,o.fullname,(SELECT s.`Name` FROM hos.insclasses s WHERE s.`code` = d.ptclass_order)'ptclass',(SELECT h.`name` FROM hos.status_other h WHERE h.`code` = d.status_drug)'order_status',(SELECT sum(g.price) FROM pcu.drug_order_pcu g WHERE g.regdate = d.regdate and g.hn = d.hn and g.frequency = d.frequency and g.orderno = d.orderno)'totalPrice',(SELECT l.store_name FROM hos_hist.drug_tohome_logs l WHERE l.regdate = d.regdate and l.hn = d.hn and l.frequency = d.frequency and l.orderno = d.orderno)'drug_store' FROM pcu.order_pcu d LEFT JOIN pcu.pcu o on d.regdate = o.regdate and d.hn = o.hn and d.frequency = o.frequency WHERE d.regdate = '" + Utils.DateToSQLformat(orderdate) + "' and LEFT(d.hn,1) != 'x'";
            DataTable opdOrder = _condb.GetData(cmd);
            ViewData["data"] = opdOrder;
            return View();
        }
        /// <summary>
        /// Fills three tables for the order page. The info table holds the header, with the same
        /// columns as FindOrderOpd but filtered by hn and orderno rather than by date, so every
        /// visit matching both is included. The drug table holds OPD and PCU drug lines with each
        /// item's tmt_code, and the store table holds active stores.
        /// </summary>
        public async Task<IActionResult> OrderInfo(String hn, String orderno)
        {
            String sql = "SELECT d.regdate,d.hn,d.frequency,d.orderno,o.fullname,(SELECT s.`Name` FROM hos.insclasses s WHERE s.`code` = d.ptclass_order)'ptclass',(SELECT h.`name` FROM hos.status_other h WHERE h.`code` = d.status_drug)'order_status',(SELECT sum(g.price) FROM opd.drug_order_opd g WHERE g.regdate = d.regdate and g.hn = d.hn and g.frequency = d.frequency and g.orderno = d.orderno)'totalPrice',(SELECT l.store_name FROM hos_hist.drug_tohome_logs l WHERE l.regdate = d.regdate and l.hn = d.hn and l.frequency = d.frequency and l.orderno = d.orderno)'drug_store' FROM opd.`order_opd` d LEFT JOIN opd.opd o on d.regdate = o.regdate and d.hn = o.hn and d.frequency = o.frequency WHERE d.hn = '" + Esc(hn) + "' and d.orderno = '" + Esc(orderno) + "' and LEFT(d.hn,1) != 'x' union SELECT d.regdate,d.hn,d.frequency,d.orderno,o.fullname,(SELECT s.`Name` FROM hos.insclasses s WHERE s.`code` = d.ptclass_order)'ptclass',(SELECT h.`name` FROM hos.status_other h WHERE h.`code` = d.status_drug)'order_status',(SELECT sum(g.price) FROM pcu.drug_order_pcu g WHERE g.regdate = d.regdate and g.hn = d.hn and g.frequency = d.frequency and g.orderno = d.orderno)'totalPrice',(SELECT l.store_name FROM hos_hist.drug_tohome_logs l WHERE l.regdate = d.regdate and l.hn = d.hn and l.frequency = d.frequency and l.orderno = d.orderno)'drug_store' FROM pcu.`order_pcu` d LEFT JOIN pcu.pcu o on d.regdate = o.regdate and d.hn = o.hn and d.frequency = o.frequency WHERE d.hn = '" + Esc(hn) + "' and d.orderno = '" + Esc(orderno) + "' and LEFT(d.hn,1) != 'x'";
            DataTable dt = _condb.GetData(sql);
            ViewData["info"] = dt;
            DataTable dtdrug = _condb.GetData("SELECT (select i.tmt_code from hos.itemlist i where i.itemcode = codedrug)'tmt_code',codedrug,namedrug,amount,price,doctor FROM opd.`drug_order_opd` WHERE hn = '" + Esc(hn) + "' and orderno = '" + Esc(orderno) + "' UNION SELECT (select i.tmt_code from hos.itemlist i where i.itemcode = codedrug)'tmt_code',codedrug,namedrug,amount,price,doctor FROM pcu.drug_order_pcu WHERE hn = '" + Esc(hn) + "' and orderno = '" + Esc(orderno) + "'");
            ViewData["drug"] = dtdrug;
            DataTable dtstore = _condb.GetData("SELECT `code`,`name` FROM hos.`drug_store` WHERE active = '1'");
            ViewData["store"] = dtstore;

            return View();
        }

        /// <summary>
        /// Behaves like OrderInfo, except that the drug lines also carry item_usage.
        /// </summary>
        public async Task<IActionResult> OrderInfo2(String hn, String orderno)
        {
            String sql = "SELECT d.regdate,d.hn,d.frequency,d.orderno,o.fullname,(SELECT s.`Name` FROM hos.insclasses s WHERE s.`code` = d.ptclass_order)'ptclass',(SELECT h.`name` FROM hos.status_other h WHERE h.`code` = d.status_drug)'order_status',(SELECT sum(g.price) FROM opd.drug_order_opd g WHERE g.regdate = d.regdate and g.hn = d.hn and g.frequency = d.frequency and g.orderno = d.orderno)'totalPrice',(SELECT l.store_name FROM hos_hist.drug_tohome_logs l WHERE l.regdate = d.regdate and l.hn = d.hn and l.frequency = d.frequency and l.orderno = d.orderno)'drug_store' FROM opd.`order_opd` d LEFT JOIN opd.opd o on d.regdate = o.regdate and d.hn = o.hn and d.frequency = o.frequency WHERE d.hn = '" + Esc(hn) + "' and d.orderno = '" + Esc(orderno) + "' and LEFT(d.hn,1) != 'x' union SELECT d.regdate,d.hn,d.frequency,d.orderno,o.fullname,(SELECT s.`Name` FROM hos.insclasses s WHERE s.`code` = d.ptclass_order)'ptclass',(SELECT h.`name` FROM hos.status_other h WHERE h.`code` = d.status_drug)'order_status',(SELECT sum(g.price) FROM pcu.drug_order_pcu g WHERE g.regdate = d.regdate and g.hn = d.hn and g.frequency = d.frequency and g.orderno = d.orderno)'totalPrice',(SELECT l.store_name FROM hos_hist.drug_tohome_logs l WHERE l.regdate = d.regdate and l.hn = d.hn and l.frequency = d.frequency and l.orderno = d.orderno)'drug_store' FROM pcu.`order_pcu` d LEFT JOIN pcu.pcu o on d.regdate = o.regdate and d.hn = o.hn and d.frequency = o.frequency WHERE d.hn = '" + Esc(hn) + "' and d.orderno = '" + Esc(orderno) + "' and LEFT(d.hn,1) != 'x'";
            DataTable dt = _condb.GetData(sql);
            ViewData["info"] = dt;
            DataTable dtdrug = _condb.GetData("SELECT (select i.tmt_code from hos.itemlist i where i.itemcode = codedrug)'tmt_code',codedrug,namedrug,item_usage,amount,price,doctor FROM opd.`drug_order_opd` WHERE hn = '" + Esc(hn) + "' and orderno = '" + Esc(orderno) + "' UNION SELECT (select i.tmt_code from hos.itemlist i where i.itemcode = codedrug)'tmt_code',codedrug,namedrug,item_usage,amount,price,doctor FROM pcu.drug_order_pcu WHERE hn = '" + Esc(hn) + "' and orderno = '" + Esc(orderno) + "'");
            ViewData["drug"] = dtdrug;
            DataTable dtstore = _condb.GetData("SELECT `code`,`name` FROM hos.`drug_store` WHERE active = '1'");
            ViewData["store"] = dtstore;

            return View();
        }
        /// <summary>
        /// Form-post path that sends a whole order: it reads the header and every drug line, posts
        /// them through _nhso.SendOrder, and logs the send on success. Only the OPD tables are read
        /// here, so an order held only in PCU tables yields no header row.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SendOrder(String hn, String orderno, String storecode)
        {
            _logger.LogInformation("Send order : " + hn + "," + orderno + "," + storecode);
            // The authen result is only logged as OK or null, and the send goes ahead either way.
            authen autn = _nhso.NhsoAuthen();
            _logger.LogInformation("authen:" + (autn != null ? "OK" : "null"));

            //get Header order
            String sqlOrder = "SELECT o.pcucode 'hcode',(SELECT s.welcode FROM hos.insclasses s WHERE s.`code`= o.ptclass) 'maininscl',d.orderno 'prescription_no',DATE_FORMAT(ADDDATE(d.regdate, INTERVAL 543 YEAR), '%d/%m/%Y') 'prescription_date',REPLACE(p.cardid, '-', '') 'pid',p.ptfname 'fname',p.ptlname 'lname',p.ptphone 'tel1',p.contphone 'tel2',DATE_FORMAT(ADDDATE(p.ptdob, INTERVAL 543 YEAR), '%d/%m/%Y') 'birthdate',RIGHT(p.ptsex, 1) 'sex',(SELECT a.listname FROM pt.`ptallergy` a WHERE a.hn = d.hn ORDER BY daterecord DESC LIMIT 1) 'drug_allergy','' AS 'underlying',o.docno 'vn',concat(p.ptprovince,p.ptamphur,p.pttambon,'00') 'tambon',concat(p.ptprovince,p.ptamphur,'0000') 'amphur',concat(p.ptprovince,'000000') 'changwat','1' AS 'repeate_num',o.weight,o.high 'height',o.hpressure 'sbp',o.lpressure 'dbp',o.pulse,o.respiration 'rr',o.temper 'temperature',(SELECT DATE_FORMAT(ADDDATE(appointdate, INTERVAL 543 YEAR), '%d/%m/%Y') FROM pt.ptappoint WHERE hn = o.hn AND appointdate>= NOW() LIMIT 1) 'next_fu_date' FROM opd.opd o INNER JOIN opd.order_opd d ON o.regdate = d.regdate AND o.hn = d.hn AND d.frequency = o.frequency INNER JOIN pt.pt p ON o.hn = p.hn WHERE o.hn = '" + Esc(hn) + "' AND d.orderno = '" + Esc(orderno) + "'";

            // The query shifts dates forward 543 years into dd/mm/yyyy, strips dashes from cardid,
            // and pads the area codes from the patient's codes. For example, province 10, amphur
            // 01 and tambon 02 give tambon 10010200, amphur 10010000 and changwat 10000000.
            // next_fu_date is any one appointment dated now or later. If no row matches, Rows[0]
            // throws before anything is sent.
            DataTable dt = _condb.GetData(sqlOrder);
            // The chosen store reaches SendOrder as an extra drugstore column on the header row,
            // not as a separate argument.
            dt.Columns.Add("drugstore");
            dt.Rows[0]["drugstore"] = storecode;
             //get drug list
            String sqlDrug = "SELECT l.tmt_code,'TPU' AS 'tmt_type',d.codedrug 'drug_code',d.namedrug 'drug_name',d.seq 'drug_label_no',d.amount 'dispense_qty',l.UnitName 'dispense_unit',d.item_usage 'drug_usage','1' AS 'dispense_time',d.doctor 'dispense_doctor','' AS 'dispense_clinic','' AS 'trade_name','' AS 'warning' FROM opd.drug_order_opd d LEFT JOIN hos.itemlist l ON d.codedrug=l.itemcode WHERE d.hn = '" + Esc(hn) + "' and d.orderno = '" + Esc(orderno) + "'";

            // Drug lines come from OPD only. Because of the LEFT JOIN, a code missing from
            // hos.itemlist still yields a line, with a null tmt_code and unit.
            DataTable dtdrug =_condb.GetData(sqlDrug);
            //sendorder oncloud

            String rp = _nhso.SendOrder(dt,dtdrug);
            _logger.LogInformation("body:" + rp);
            //result > status code 
            JObject jd = JObject.Parse(rp);
            // The reply must be a JSON object containing result.code and result.message, or these
            // lookups throw.
            _logger.LogInformation("Send Result : orderno=" + orderno + ", code=" + jd["result"]["code"].ToString() + ",message=" + jd["result"]["message"].ToString());
            // Success depends only on message being OK; the code is only logged. Any other message
            // redirects back to OrderInfo for the same order and writes no log row.
            if(jd["result"]["message"].ToString() == "OK"){
                //insert to send logs
                
                String sqlLogs = "INSERT INTO `hos_hist`.`drug_tohome_logs`(`date_send`, `regdate`, `hn`, `frequency`, `orderno`, `fullname`, `send_type`, `store_code`, `store_name`, `send_by`) VALUES (now(), '" + Utils.DateToSQLformat(DateTime.Parse(dt.Rows[0]["prescription_date"].ToString())) + "', '" + Esc(hn) + "', 1, '" + Esc(orderno) + "', '" + Esc(dt.Rows[0]["fname"].ToString()) + " " + Esc(dt.Rows[0]["lname"].ToString()) + "', 'ร้านยา', '" + Esc(storecode) + "', '" + Esc(_condb.GetDurgStoreName(storecode)) + "', '" + Esc(User.Claims.FirstOrDefault(c => c.Type == "fullname").Value) + "')";
                // The log row's regdate is parsed back from the header's prescription_date, which
                // is the shifted dd/mm/yyyy text, using the current culture. frequency is fixed at
                // 1, store_name comes from GetDurgStoreName, and send_by comes from the fullname
                // claim. That claim must exist, or the dereference throws after the remote send
                // has already succeeded.
                _condb.ExcuteSQL(sqlLogs);
                return RedirectToAction("SendSuccess");
            }else{
                //send error return
                return RedirectToAction("OrderInfo", new {hn, orderno});
            }
        }


        /// <summary>
        /// JSON-returning variant that sends only part of an order. The header comes from OPD or
        /// PCU through UNION, only drug lines whose codes are in data.drugcode are sent, and the
        /// caller gets a serialized object with status OK or with status ERROR and a message.
        /// </summary>
        [HttpPost]
        public String SendOrder2(SendOrderData data)
        {
            _logger.LogInformation("Send order : " + data.hn + "," + data.orderno + "," + data.storecode);
            authen autn = _nhso.NhsoAuthen();
            _logger.LogInformation("authen:" + (autn != null ? "OK" : "null"));

            //get Header order
            String sqlOrder = "SELECT o.pcucode 'hcode',(SELECT s.welcode FROM hos.insclasses s WHERE s.`code`= o.ptclass) 'maininscl',d.orderno 'prescription_no',DATE_FORMAT(ADDDATE(d.regdate, INTERVAL 543 YEAR), '%d/%m/%Y') 'prescription_date',REPLACE(p.cardid, '-', '') 'pid',p.ptfname 'fname',p.ptlname 'lname',p.ptphone 'tel1',p.contphone 'tel2',DATE_FORMAT(ADDDATE(p.ptdob, INTERVAL 543 YEAR), '%d/%m/%Y') 'birthdate',RIGHT(p.ptsex, 1) 'sex',(SELECT a.listname FROM pt.`ptallergy` a WHERE a.hn = d.hn ORDER BY daterecord DESC LIMIT 1) 'drug_allergy','' AS 'underlying',o.docno 'vn',concat(p.ptprovince,p.ptamphur,p.pttambon,'00') 'tambon',concat(p.ptprovince,p.ptamphur,'0000') 'amphur',concat(p.ptprovince,'000000') 'changwat','1' AS 'repeate_num',o.weight,o.high 'height',o.hpressure 'sbp',o.lpressure 'dbp',o.pulse,o.respiration 'rr',o.temper 'temperature',(SELECT DATE_FORMAT(ADDDATE(appointdate, INTERVAL 543 YEAR), '%d/%m/%Y') FROM pt.ptappoint WHERE hn = o.hn AND appointdate>= NOW() LIMIT 1) 'next_fu_date' FROM opd.opd o INNER JOIN opd.order_opd d ON o.regdate = d.regdate AND o.hn = d.hn AND d.frequency = o.frequency INNER JOIN pt.pt p ON o.hn = p.hn WHERE o.hn = '" + Esc(data.hn) + "' AND d.orderno = '" + Esc(data.orderno) + "' UNION SELECT o.pcucode 'hcode',(SELECT s.welcode FROM hos.insclasses s WHERE s.`code`= o.ptclass) 'maininscl',d.orderno 'prescription_no',DATE_FORMAT(ADDDATE(d.regdate, INTERVAL 543 YEAR), '%d/%m/%Y') 'prescription_date',REPLACE(p.cardid, '-', '') 'pid',p.ptfname 'fname',p.ptlname 'lname',p.ptphone 'tel1',p.contphone 'tel2',DATE_FORMAT(ADDDATE(p.ptdob, INTERVAL 543 YEAR), '%d/%m/%Y') 'birthdate',RIGHT(p.ptsex, 1) 'sex',(SELECT a.listname FROM pt.`ptallergy` a WHERE a.hn = d.hn ORDER BY daterecord DESC LIMIT 1) 'drug_allergy','' AS 'underlying',o.docno 'vn',concat(p.ptprovince,p.ptamphur,p.pttambon,'00') 'tambon',concat(p.ptprovince,p.ptamphur,'0000') 'amphur',concat(p.ptprovince,'000000') 'changwat','1' AS 'repeate_num',o.weight,o.high 'height',o.hpressure 'sbp',o.lpressure 'dbp',o.pulse,o.respiration 'rr',o.temper 'temperature',(SELECT DATE_FORMAT(ADDDATE(appointdate, INTERVAL 543 YEAR), '%d/%m/%Y') FROM pt.ptappoint WHERE hn = o.hn AND appointdate>= NOW() LIMIT 1) 'next_fu_date' FROM pcu.pcu o INNER JOIN pcu.order_pcu d ON o.regdate = d.regdate AND o.hn = d.hn AND d.frequency = o.frequency INNER JOIN pt.pt p ON o.hn = p.hn WHERE o.hn = '" + Esc(data.hn) + "' AND d.orderno = '" + Esc(data.orderno) + "'";

            DataTable dt = _condb.GetData(sqlOrder);
            dt.Columns.Add("drugstore");
            // As in SendOrder, the header query must return a row. If both OPD and PCU match, only
            // the first row gets the drugstore value.
            dt.Rows[0]["drugstore"] = data.storecode;
            string inloop = "";

            //prepair sql 
            foreach (var drug in data.drugcode)
            {
                // Builds a quoted, comma-separated IN list. For example, codes A1 and B2 give
                // 'A1','B2', with a trailing comma still attached.
                inloop = inloop + "'" + Esc(drug) + "',";
                _logger.LogInformation("drug select : " + drug);
            }
            _logger.LogInformation(inloop);
             // Removes the trailing comma. drugcode must hold at least one code: an empty array
             // leaves inloop empty and Substring(0, -1) throws, and a null array already fails in
             // the foreach.
             inloop = inloop.Substring(0, inloop.Length - 1);

             //get drug list
            String sqlDrug = "SELECT l.tmt_code,'TPU' AS 'tmt_type',d.codedrug 'drug_code',d.namedrug 'drug_name',d.seq 'drug_label_no',d.amount 'dispense_qty',l.UnitName 'dispense_unit',d.item_usage 'drug_usage','1' AS 'dispense_time',d.doctor 'dispense_doctor','' AS 'dispense_clinic','' AS 'trade_name','' AS 'warning' FROM opd.drug_order_opd d LEFT JOIN hos.itemlist l ON d.codedrug=l.itemcode WHERE d.hn = '" + Esc(data.hn) + "' and d.orderno = '" + Esc(data.orderno) + "' and d.codedrug in (" + inloop + ") UNION SELECT l.tmt_code,'TPU' AS 'tmt_type',d.codedrug 'drug_code',d.namedrug 'drug_name',d.seq 'drug_label_no',d.amount 'dispense_qty',l.UnitName 'dispense_unit',d.item_usage 'drug_usage','1' AS 'dispense_time',d.doctor 'dispense_doctor','' AS 'dispense_clinic','' AS 'trade_name','' AS 'warning' FROM pcu.drug_order_pcu d LEFT JOIN hos.itemlist l ON d.codedrug=l.itemcode WHERE d.hn = '" + Esc(data.hn) + "' and d.orderno = '" + Esc(data.orderno) + "' and d.codedrug in (" + inloop + ")";

            // UNION of OPD and PCU drug lines, limited to the selected codes. A selected code with
            // no matching line is simply missing from the payload.
            DataTable dtdrug =_condb.GetData(sqlDrug);
            //sendorder oncloud
            

            String rp = _nhso.SendOrder(dt,dtdrug);
            _logger.LogInformation("body:" + rp);
            //result > status code 
            JObject jd = JObject.Parse(rp);
            _logger.LogInformation("Send Result : orderno=" + data.orderno + ", code=" + jd["result"]["code"].ToString() + ",message=" + jd["result"]["message"].ToString());
            // As in SendOrder, success depends on result.message being OK. The log insert below
            // follows the same rules, including the required fullname claim.
            if(jd["result"]["message"].ToString() == "OK"){
                //insert to send logs
                
                String sqlLogs = "INSERT INTO `hos_hist`.`drug_tohome_logs`(`date_send`, `regdate`, `hn`, `frequency`, `orderno`, `fullname`, `send_type`, `store_code`, `store_name`, `send_by`) VALUES (now(), '" + Utils.DateToSQLformat(DateTime.Parse(dt.Rows[0]["prescription_date"].ToString())) + "', '" + Esc(data.hn) + "', 1, '" + Esc(data.orderno) + "', '" + Esc(dt.Rows[0]["fname"].ToString()) + " " + Esc(dt.Rows[0]["lname"].ToString()) + "', 'ร้านยา', '" + Esc(data.storecode) + "', '" + Esc(_condb.GetDurgStoreName(data.storecode)) + "', '" + Esc(User.Claims.FirstOrDefault(c => c.Type == "fullname").Value) + "')";
                _condb.ExcuteSQL(sqlLogs);
                // The action returns a plain string, so this serialized object is the whole
                // response body.
                JObject job = new JObject();
                job.Add("status","OK");
                return JsonConvert.SerializeObject(job);
            }else{
                //send error return
                JObject job = new JObject();
                job.Add("status","ERROR");
                // The message joins result.code with the first data entry's process_result, so an
                // error reply must carry a non-empty data array or this line throws.
                job.Add("message",jd["result"]["code"].ToString()+":"+jd["data"][0]["process_result"].ToString());
                return JsonConvert.SerializeObject(job);
            }
        }

        public IActionResult Report(DateTime startdate, DateTime enddate)
        {

            // BETWEEN includes both ends, and both bounds are formatted by Utils.DateToSQLformat.
            String cmd = "SELECT * FROM hos_hist.`drug_tohome_logs` WHERE date_send BETWEEN '" + Utils.DateToSQLformat(startdate) + "' and '" + Utils.DateToSQLformat(enddate) + "'";
            DataTable dt = _condb.GetData(cmd);
            ViewData["data"] = dt;
            return View();
        }
        public IActionResult ReportOnCloud()
        {
            // The remote order list goes to the view as a raw JObject, and the whole reply is
            // logged first.
            JObject jo = _nhso.GetAllOrderList();
            _logger.LogInformation("get all order list : " + JsonConvert.SerializeObject(jo));
             ViewData["data"] = jo;
             return View();
        }
        public IActionResult SendSuccess()
        {
            return View();
        }
        /// <summary>
        /// Request model bound for SendOrder2. drugcode lists the drug codes of the order to send
        /// and must not be empty.
        /// </summary>
        public class SendOrderData{
            public String hn {get;set;}
            public String orderno {get;set;}
            public String storecode {get;set;}
            public String[] drugcode {get;set;}
        }
        public IActionResult About()
        {
            return View();
        }

        public IActionResult Privacy()
        {
            return View();
        }
        /// <summary>
        /// Returns NhsoAuthen's result as the action result. As a public controller method, it can
        /// be reached like any other action under the class-level authorization.
        /// </summary>
        public authen GetAuthen()
        {
            return _nhso.NhsoAuthen();
        }
        /// <summary>
        /// Clears the authentication cookie of the Cookies scheme, then redirects to the Account
        /// controller's Login action.
        /// </summary>
        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync("Cookies");
            return RedirectToAction("Login", "Account");
        }
        /// <summary>
        /// Caching is turned off so each error page reflects its own request. RequestId prefers the
        /// current Activity id and falls back to the request's TraceIdentifier.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }


    }

    
}
