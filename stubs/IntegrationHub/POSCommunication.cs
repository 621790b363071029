// Stand-in for the POS device's own IntegrationHub library: on a till the device's IntegrationHub.dll takes its place.
// It plays one device: connected with the fiscal id in OKC_FISCAL_ID, or not connected when that is not set.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IntegrationHub
{
    public delegate void SerialInCallback(int type, string value);

    public delegate void DeviceStateCallback(bool isConnected, string id);

    public class POSCommunication
    {
        private readonly string fiscalId = Environment.GetEnvironmentVariable("OKC_FISCAL_ID");
        private SerialInCallback serialIn;
        private int receiptNo = 0;

        public static POSCommunication getInstance(string name)
        {
            return new POSCommunication();
        }

        private bool IsConnected => !string.IsNullOrEmpty(fiscalId);

        public void setSerialInCallback(SerialInCallback callback)
        {
            serialIn = callback;
        }

        // The device reports its state once, from its own thread.
        public void setDeviceStateCallback(DeviceStateCallback callback)
        {
            Task.Run(() => callback(IsConnected, IsConnected ? fiscalId : null));
        }

        // Type 3 carries the receipt made from the basket; type 9 says the basket could not be processed.
        public int sendBasket(string basketJson)
        {
            JObject basket;
            try
            {
                basket = JObject.Parse(basketJson);
            }
            catch (Exception)
            {
                Task.Run(() => serialIn?.Invoke(9, basketJson));
                return 1;
            }

            var receipt = new JObject
            {
                ["status"] = 0,
                ["receiptNo"] = ++receiptNo,
                ["zNo"] = 1,
                ["UUID"] = Guid.NewGuid().ToString(),
                ["message"] = "Fis kesildi"
            };
            if (basket["basketID"] != null) receipt["basketID"] = basket["basketID"];
            Task.Run(() => serialIn?.Invoke(3, receipt.ToString(Newtonsoft.Json.Formatting.None)));
            return 1;
        }

        public void sendPayment(string paymentJson)
        {
            if (!IsConnected) throw new InvalidOperationException("Cihaz bagli degil");
            JToken.Parse(paymentJson);
        }
    }
}
