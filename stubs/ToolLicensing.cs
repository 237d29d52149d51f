// STAND-IN for the maker's licensing library (Torlalor.ToolLicensing.Tll), which can't be had
// here. It always refuses: no product is valid, no feature is granted, there are no fulfilment
// ids and no return succeeds.
using System;
using System.Collections.Generic;

namespace Torlalor.ToolLicensing.Tll
{
    /// <summary>
    /// The feature data of a granted licence.
    /// </summary>
    public class AuthData
    {
        public String ProductName;
        public String Sku;
        public String FulfillmentId;
        public String ActivationId;
        public DateTime ExpirationDate;
        public String Features;
    }

    public class ToolLicensingLibrary
    {
        public bool IsProductValid(String productName, String sku)
        {
            return false;
        }

        public AuthData CheckForValidFeature(String featureName, String sku)
        {
            return null;
        }

        public List<String> GetFulfillmentIds2(String productName, String sku)
        {
            return new List<String>();
        }

        public bool ReturnByServer(String fulfillmentId)
        {
            return false;
        }
    }
}
