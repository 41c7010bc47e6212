/*
 * Takes a JSON request string, maps its fields into a COMMPosInfo, runs COMMPos.Pay and returns a
 * JSON reply string. Success returns code 200 with the whole serialized COMMPosInfo, and a failed
 * Pay returns 888 with its Message. Any exception, such as a missing required key or an
 * unparseable date, returns 777 with the exception text. COMMPay wraps the same synchronous work
 * in a Task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Bank
{
    public class Pos
    {
        /// <summary>
        /// Runs synchronously despite being async; the reply string is returned boxed as object.
        /// </summary>
        public async Task<object> COMMPay(string str)
        {

            return COMMPayAsync(str);
        }

        public string COMMPayAsync(string str)
        {
            // This plain, non-JSON text is returned only when deserialization gives a null
            // JObject.
            string outInfo = "交通银行接收:" + str;

            Logger.WriteLine(str);

            try
            {
                JObject jObj = JsonConvert.DeserializeObject<JObject>(str);

                if (jObj != null) {
                    Decimal money;
                    // Unparseable Money leaves 0, while a missing Money key throws when its null
                    // token is read, ending in the 777 reply.
                    Decimal.TryParse(jObj["Money"].ToString(), out money);

                    COMMPosInfo posInfo = new COMMPosInfo();
                    posInfo.PosType = jObj["TransType"].ToString();
                    posInfo.TradeMoney = money;

                    if (jObj.ContainsKey("TradeCode"))
                        posInfo.ReferenceCode = jObj["TradeCode"].ToString();

                    if (jObj.ContainsKey("VoucherCode"))
                        posInfo.VoucherCode = jObj["VoucherCode"].ToString();
                    // ReferenceCode is read after TradeCode, so it wins when both are present.
                    if (jObj.ContainsKey("ReferenceCode"))
                        posInfo.ReferenceCode = jObj["ReferenceCode"].ToString();
                    if (jObj.ContainsKey("TradeDate"))
                    {
                        var tD = jObj["TradeDate"].ToString();
                        // Dashed dates are parsed and rewritten as yyyyMMdd; other values pass
                        // through unchanged.
                        if (tD.Contains("-"))
                        {
                            posInfo.TradeDate = Convert.ToDateTime(tD).ToString("yyyyMMdd");
                        }
                        else
                        {
                            posInfo.TradeDate = tD;
                        }
                    }


                    if (COMMPos.Pay(jObj["storeCode"].ToString(), jObj["operatorCode"].ToString(), ref posInfo))
                    {

                        outInfo = "{\"code\":200,\"data\":" + JsonConvert.SerializeObject(posInfo) + "}";

                    }
                    else
                    {

                        // JsonConvert.ToString quotes and escapes the message so the hand-built
                        // JSON stays valid.
                        outInfo = "{\"code\":888,\"message\":" + JsonConvert.ToString(posInfo.Message) + "}";
                    }

                }

                return outInfo;


            }
            catch (Exception ex)
            {
                outInfo = "{\"code\":777,\"message\":" + JsonConvert.ToString(ex.Message) + "}";

                Logger.WriteLine(ex.ToString());

                return outInfo;
            }

    }

    }
}
