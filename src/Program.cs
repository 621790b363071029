/*
 * Bridges a parent process and a fiscal POS device: the parent writes one JSON command per line on
 * stdin, and the bridge answers with one JSON message per line on stdout. Main creates the
 * POSCommunication instance and registers the serial-in and device-state callbacks. It then
 * announces readiness and passes each line to ProcessCommand, which routes it to the basket or
 * payment handler or answers ping and status directly. OnDeviceState sets two static fields that
 * the basket handler and the ping/status replies read. Each stdout message goes through
 * SendMessage, and fatal startup errors go to stderr instead.
 */
using System;
using Newtonsoft.Json.Linq;
using IntegrationHub;

namespace OkcBridge
{
    class Program
    {
        /// <summary>
        /// Assigned once in Main before any command is read; the handlers assume it is non-null.
        /// </summary>
        private static POSCommunication communication;
        /// <summary>
        /// Stays false until the device-state callback reports a connection, so baskets are refused
        /// until then.
        /// </summary>
        private static bool deviceConnected = false;
        private static string deviceFiscalId = "";

        static void Main(string[] args)
        {
            try
            {
                // POSCommunication olustur
                communication = POSCommunication.getInstance("IXVADOR POS");

                // Callback'leri kaydet
                communication.setSerialInCallback(OnSerialIn);
                // Both callbacks are registered before the command loop, so device events that
                // arrive early still update the shared state.
                communication.setDeviceStateCallback(OnDeviceState);

                // Ready sinyali gonder
                SendMessage("ready", new JObject
                {
                    ["message"] = "OkcBridge baslatildi",
                    ["version"] = "1.0.0"
                });

                // Stdin'den komutlari oku (satir satir JSON)
                string line;
                // ReadLine returns null when the parent closes stdin, which ends the loop and the
                // process.
                while ((line = Console.ReadLine()) != null)
                {
                    // Blank lines are skipped and get no reply.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Catching each command separately means malformed JSON or a handler exception
                    // is reported as an error and the loop keeps reading.
                    try
                    {
                        ProcessCommand(line);
                    }
                    catch (Exception ex)
                    {
                        SendMessage("error", new JObject
                        {
                            ["message"] = "Komut hatasi: " + ex.Message
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Fatal hata
                Console.Error.WriteLine("FATAL: " + ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                // Exit code 1 tells the parent that startup failed, for example if getInstance
                // throws.
                Environment.Exit(1);
            }
        }

        // ═══════════════════════════════════════════════════
        //  KOMUT ISLEME
        // ═══════════════════════════════════════════════════

        private static void ProcessCommand(string json)
        {
            // JObject.Parse throws on invalid JSON or a non-object line; the loop in Main catches
            // it.
            var cmd = JObject.Parse(json);
            // A missing "command" key yields null, which falls through to the default error reply.
            string command = (string)cmd["command"];

            switch (command)
            {
                case "sendBasket":
                    // The basket is passed on as a raw JSON string and is not parsed here.
                    HandleSendBasket((string)cmd["basketJson"]);
                    break;

                case "sendPayment":
                    HandleSendPayment((string)cmd["paymentJson"]);
                    break;

                case "ping":
                    SendMessage("pong", new JObject
                    {
                        ["deviceConnected"] = deviceConnected,
                        ["deviceFiscalId"] = deviceFiscalId
                    });
                    break;

                case "status":
                    SendMessage("status", new JObject
                    {
                        ["deviceConnected"] = deviceConnected,
                        ["deviceFiscalId"] = deviceFiscalId
                    });
                    break;

                default:
                    SendMessage("error", new JObject
                    {
                        ["message"] = "Bilinmeyen komut: " + command
                    });
                    break;
            }
        }

        private static void HandleSendBasket(string basketJson)
        {
            // Only baskets are gated on the connection flag; payments are sent without this check.
            if (!deviceConnected)
            {
                // Status -1 is produced locally and means the device was not connected.
                SendMessage("basketSent", new JObject
                {
                    ["status"] = -1,
                    ["message"] = "Cihaz bagli degil"
                });
                return;
            }

            try
            {
                // A result of 1 is reported as sent; any other value, e.g. 0, is reported as
                // queued.
                int result = communication.sendBasket(basketJson);
                SendMessage("basketSent", new JObject
                {
                    ["status"] = result,
                    ["message"] = result == 1 ? "Sepet gonderildi" : "Siraya eklendi"
                });
            }
            catch (Exception ex)
            {
                SendMessage("error", new JObject
                {
                    ["message"] = "Sepet hatasi: " + ex.Message
                });
            }
        }

        private static void HandleSendPayment(string paymentJson)
        {
            try
            {
                // A paymentSent reply only means the call returned without throwing.
                communication.sendPayment(paymentJson);
                SendMessage("paymentSent", new JObject
                {
                    ["message"] = "Odeme gonderildi"
                });
            }
            catch (Exception ex)
            {
                SendMessage("error", new JObject
                {
                    ["message"] = "Odeme hatasi: " + ex.Message
                });
            }
        }

        // ═══════════════════════════════════════════════════
        //  OKC CALLBACK'LERI
        // ═══════════════════════════════════════════════════

        private static void OnSerialIn(int type, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string value)
        {
            try
            {
                // type=3 → fis sonucu
                // type=9 → sepet hatasi

                if (type == 3)
                {
                    // Missing fields fall back through ??, so a result without receiptNo reports
                    // 0; a field whose type does not fit the cast throws and is caught below.
                    var result = JObject.Parse(value);
                    SendMessage("receiptResult", new JObject
                    {
                        ["status"] = (int)(result["status"] ?? 0),
                        ["receiptNo"] = (int)(result["receiptNo"] ?? 0),
                        ["zNo"] = (int)(result["zNo"] ?? 0),
                        ["UUID"] = (string)(result["UUID"] ?? ""),
                        ["basketID"] = (string)(result["basketID"] ?? ""),
                        ["message"] = (string)(result["message"] ?? "")
                    });
                }
                else if (type == 9)
                {
                    // Sepet hatasi — POS sepeti reddetti
                    SendMessage("error", new JObject
                    {
                        ["errorType"] = "basketError",
                        ["message"] = "Sepet POS tarafindan islenemedi"
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors from parsing or casting the device payload are reported here and are not
                // passed back to the caller of the callback.
                SendMessage("error", new JObject
                {
                    ["message"] = "Callback hatasi: " + ex.Message
                });
            }
        }

        private static void OnDeviceState(bool isConnected, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string id)
        {
            // Each event overwrites both fields, so ping and status always show the latest report.
            deviceConnected = isConnected;
            // A null id becomes an empty string, so fiscalId is always a string in the output.
            deviceFiscalId = id ?? "";

            SendMessage("deviceState", new JObject
            {
                ["isConnected"] = isConnected,
                ["fiscalId"] = deviceFiscalId
            });
        }

        // ═══════════════════════════════════════════════════
        //  STDOUT'A JSON GONDER
        // ═══════════════════════════════════════════════════

        private static void SendMessage(string type, JObject data)
        {
            // Write errors are swallowed so a failed send cannot throw into a callback or break
            // the command loop.
            try
            {
                // The type key is added to the caller's object and replaces any existing "type"
                // value.
                data["type"] = type;
                // Formatting.None keeps each message on a single line, so the reader can split
                // messages on newlines.
                Console.WriteLine(data.ToString(Newtonsoft.Json.Formatting.None));
                Console.Out.Flush();
            }
            catch { }
        }
    }
}
