/*
 * Tests run the built bridge as a child process, write JSON command lines to its standard input
 * and wait for JSON reply lines picked out by their "type" field. Bridge collects replies from the
 * output event, which fires on another thread, into a list shared with the test thread under a
 * lock, and Read blocks on that list's monitor until a matching reply arrives. Each test decides
 * whether OKC_FISCAL_ID is set, which decides whether the device reports itself connected, then
 * checks the replies to ping, status, basket, payment and malformed commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OkcBridge.Tests
{
    // Starts the built bridge as the till does and reads its replies by type.
    sealed class Bridge : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Written by the output thread and read by the test thread. Every access holds
        /// lock(replies), and Read waits on the same object as a monitor.
        /// </summary>
        private readonly List<JObject> replies = new List<JObject>();

        public Bridge(string fiscalId = null)
        {
            var info = new ProcessStartInfo("dotnet", "OkcBridge.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Cleared first so an OKC_FISCAL_ID inherited from the test runner cannot make a
            // bridge that should have no device appear connected.
            info.Environment.Remove("OKC_FISCAL_ID");
            if (fiscalId != null) info.Environment["OKC_FISCAL_ID"] = fiscalId;
            process = Process.Start(info);
            // Every output line must be a JSON object, or Parse throws on the reader thread.
            process.OutputDataReceived += (sender, e) =>
            {
                // Null Data marks the end of the output stream.
                if (e.Data == null) return;
                lock (replies)
                {
                    replies.Add(JObject.Parse(e.Data));
                    // Wakes every waiting Read so that each one searches the list again.
                    Monitor.PulseAll(replies);
                }
            };
            process.BeginOutputReadLine();
        }

        public void Send(string line) => process.StandardInput.WriteLine(line);

        public void Send(JObject command) => Send(command.ToString(Newtonsoft.Json.Formatting.None));

        public JObject Read(string type)
        {
            lock (replies)
            {
                JObject reply;
                // Device callbacks run on their own threads, so replies can arrive in any order.
                // Read takes the first reply of the wanted type and leaves the others. The
                // ten-second limit restarts after every wake, so it bounds each wait rather than
                // the whole call.
                while ((reply = replies.Find(r => (string)r["type"] == type)) == null)
                    Assert.True(Monitor.Wait(replies, TimeSpan.FromSeconds(10)), "no reply of type " + type);
                // Removed so that a later Read of the same type gets the next reply.
                replies.Remove(reply);
                return reply;
            }
        }

        public int Close()
        {
            // Closing standard input ends the bridge's input, which is how a test asks it to exit.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(10000), "the bridge did not exit");
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kills a bridge left running, for example when an assertion failed before Close.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }

    public class BridgeTests
    {
        private static Bridge Connected(string fiscalId)
        {
            var bridge = new Bridge(fiscalId);
            // The connected state arrives asynchronously, so the caller waits for it before
            // sending commands.
            Assert.True((bool)bridge.Read("deviceState")["isConnected"]);
            return bridge;
        }

        [Fact]
        public void Start_WritesReadyAndDeviceState()
        {
            using var bridge = new Bridge();
            Assert.Equal("1.0.0", (string)bridge.Read("ready")["version"]);
            var state = bridge.Read("deviceState");
            Assert.False((bool)state["isConnected"]);
            // With no device, the device reports a null id, and the bridge sends it as an empty
            // string.
            Assert.Equal("", (string)state["fiscalId"]);
        }

        [Theory]
        [InlineData(null, false, "")]
        [InlineData("FI123", true, "FI123")]
        public void PingAndStatus_ReportTheDevice(string fiscalId, bool connected, string expectedId)
        {
            using var bridge = new Bridge(fiscalId);
            Assert.Equal(connected, (bool)bridge.Read("deviceState")["isConnected"]);
            bridge.Send("{\"command\":\"ping\"}");
            bridge.Send("{\"command\":\"status\"}");
            // Reading pong before status works whatever order they arrive in, because Read
            // searches by type.
            foreach (var reply in new[] { bridge.Read("pong"), bridge.Read("status") })
            {
                Assert.Equal(connected, (bool)reply["deviceConnected"]);
                Assert.Equal(expectedId, (string)reply["deviceFiscalId"]);
            }
        }

        [Fact]
        public void SendBasket_ToConnectedDevice_GivesReceipt()
        {
            using var bridge = Connected("FI123");
            bridge.Send(new JObject { ["command"] = "sendBasket", ["basketJson"] = "{\"basketID\":\"B-7\",\"items\":[]}" });
            var sent = bridge.Read("basketSent");
            Assert.Equal(1, (int)sent["status"]);
            Assert.Equal("Sepet gonderildi", (string)sent["message"]);
            var receipt = bridge.Read("receiptResult");
            Assert.Equal("B-7", (string)receipt["basketID"]);
            foreach (var key in new[] { "status", "receiptNo", "zNo", "UUID", "message" }) Assert.NotNull(receipt[key]);
        }

        [Fact]
        public void SendPayment_ToConnectedDevice_IsSent()
        {
            using var bridge = Connected("FI123");
            bridge.Send(new JObject { ["command"] = "sendPayment", ["paymentJson"] = "{\"amount\":10}" });
            Assert.Equal("Odeme gonderildi", (string)bridge.Read("paymentSent")["message"]);
        }

        [Fact]
        public void WithoutDevice_BasketAndPaymentAreRefused()
        {
            using var bridge = new Bridge();
            bridge.Read("deviceState");
            bridge.Send(new JObject { ["command"] = "sendBasket", ["basketJson"] = "{\"basketID\":\"B-7\"}" });
            var sent = bridge.Read("basketSent");
            Assert.Equal(-1, (int)sent["status"]);
            Assert.Equal("Cihaz bagli degil", (string)sent["message"]);
            bridge.Send(new JObject { ["command"] = "sendPayment", ["paymentJson"] = "{\"amount\":10}" });
            Assert.StartsWith("Odeme hatasi: ", (string)bridge.Read("error")["message"]);
        }

        [Fact]
        public void DeviceErrors_BecomeErrorReplies()
        {
            using var bridge = Connected("FI123");
            bridge.Send(new JObject { ["command"] = "sendBasket", ["basketJson"] = "not a basket" });
            Assert.Equal("basketError", (string)bridge.Read("error")["errorType"]);
            // The device copies an object-valued basketID into its receipt, and the test expects
            // the bridge's handling of that receipt to end in an error reply.
            bridge.Send(new JObject { ["command"] = "sendBasket", ["basketJson"] = "{\"basketID\":{\"id\":1}}" });
            Assert.StartsWith("Callback hatasi: ", (string)bridge.Read("error")["message"]);
            bridge.Send(new JObject { ["command"] = "sendPayment", ["paymentJson"] = "not json" });
            Assert.StartsWith("Odeme hatasi: ", (string)bridge.Read("error")["message"]);
        }

        [Fact]
        public void BadInput_IsAnsweredAndReadingGoesOn()
        {
            using var bridge = new Bridge();
            bridge.Send("{\"command\":\"refund\"}");
            Assert.Equal("Bilinmeyen komut: refund", (string)bridge.Read("error")["message"]);
            bridge.Send("{}");
            Assert.Equal("Bilinmeyen komut: ", (string)bridge.Read("error")["message"]);
            bridge.Send("not json");
            Assert.StartsWith("Komut hatasi: ", (string)bridge.Read("error")["message"]);
            // A blank line gets no reply. The pong that follows shows the bridge is still reading.
            bridge.Send("   ");
            bridge.Send("{\"command\":\"ping\"}");
            bridge.Read("pong");
            Assert.Equal(0, bridge.Close());
        }
    }
}
