/*
 * Holds a product licensing configuration: products, each with a list of features and their
 * enabled flags, plus password settings and extra configuration carried as Base64-encoded JSON.
 * fnGetJSON writes the products and features out as a JSON string. fnMerge and
 * fnMergeAdditionalConfiguration fold another Base64 JSON object into feature_extended_conf_data
 * by decoding it, merging with Newtonsoft's JObject.Merge and encoding the result again. Only that
 * field is merged; product lists and password fields stay as they are.
 */
using System;
using System.Collections.Generic;
using KConfigManager;
using KHelperFunctions;
using Newtonsoft.Json;

namespace GWPSecureService
{
    public class Features
    {
        public long feature_id { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public string category { get; set; }
        public bool default_enabled_value { get; set; }
        public bool bEnabledForTheGroup { get; set; }
        public bool bEnabledForCorporate { get; set; }

        /// <summary>
        /// A new feature starts with id -1, empty texts and all three flags true.
        /// </summary>
        public Features()
        {
            feature_id = -1;
            name = "";
            code = "";
            category = "";
            default_enabled_value = true;
            bEnabledForTheGroup = true;
            bEnabledForCorporate = true;
        }
    }

    public class ProductAndFeatureDetails
    {
        public long product_id { get; set; }
        public string description { get; set; }
        public bool active { get; set; }

        public List<Features> lstFeatures { get; set; }

        public ProductAndFeatureDetails()
        {
            product_id = -1;
            description = "";
            active = true;
            // The list is created here, so callers can add features without a null check.
            lstFeatures = new List<Features>();
        }
    }

    public class ProductLicensingConfiguration
    {
        public string feature_extended_conf_data { get; set; }
        public string Pwd_Complexity { get; set; }
        public string Pwd_Expiry_Days { get; set; }

        public List<ProductAndFeatureDetails> lstProductDetails { get; set; }
        public ProductLicensingConfiguration()
        {
            feature_extended_conf_data = "";
            lstProductDetails = new List<ProductAndFeatureDetails>();
            Pwd_Complexity = "";
            Pwd_Expiry_Days = "";
        }

        /// <summary>
        /// Builds the JSON by hand, every value written as a string (text values escaped by
        /// JsonConvert.ToString); booleans come out as "True" or "False" from ToString.
        /// </summary>
        public string fnGetJSON()
        {
            // feature_id and product_id are not written; only the fields appended below appear in
            // the output.
            string strJSON = "{";
            strJSON += "\"password_policy\":" + JsonConvert.ToString(this.Pwd_Complexity) + ",";
            strJSON += "\"password_expiry_days\":" + JsonConvert.ToString(this.Pwd_Expiry_Days) + ",";
            strJSON += "\"feature_extended_conf_data\":" + JsonConvert.ToString(this.feature_extended_conf_data) + ",";
            strJSON += "\"products\":[";
            foreach (ProductAndFeatureDetails oProduct in this.lstProductDetails)
            {

                strJSON += "{";
                strJSON += "\"description\":" + JsonConvert.ToString(oProduct.description) + ",";
                strJSON += "\"active\":\"" + oProduct.active.ToString() + "\",";

                strJSON += "\"features\":[";
                foreach (Features oFeature in oProduct.lstFeatures)
                {
                    strJSON += "{";
                    strJSON += "\"name\":" + JsonConvert.ToString(oFeature.name) + ",";
                    strJSON += "\"code\":" + JsonConvert.ToString(oFeature.code) + ",";
                    strJSON += "\"category\":" + JsonConvert.ToString(oFeature.category) + ",";
                    strJSON += "\"default_enabled_value\":\"" + oFeature.default_enabled_value.ToString() + "\",";
                    strJSON += "\"bEnabledForTheGroup\":\"" + oFeature.bEnabledForTheGroup.ToString() + "\",";
                    strJSON += "\"bEnabledForCorporate\":\"" + oFeature.bEnabledForCorporate.ToString() + "\"";

                    // Each element ends with a comma and TrimEnd then removes the last one, so two
                    // features give {..},{..}, while an empty list leaves the [ unchanged and
                    // produces [].
                    strJSON += "},";
                }
                strJSON = strJSON.TrimEnd(',');
                strJSON += "]";

                strJSON += "},";
            }
            strJSON = strJSON.TrimEnd(',');
            strJSON += "]";
            strJSON += "}";
            return strJSON;
        }

        internal void fnMerge(ProductLicensingConfiguration groupConfiguration)
        {
            try
            {
                // Both sides are decoded first; an empty decoded text leaves the matching JObject
                // empty instead of being parsed.
                string strCorporateConfigBase = KHelper.fnConvertFromBase64(this.feature_extended_conf_data);
                string strGroupConfigBase = KHelper.fnConvertFromBase64(groupConfiguration.feature_extended_conf_data);

                Newtonsoft.Json.Linq.JObject objGroupJObj = new Newtonsoft.Json.Linq.JObject();
                Newtonsoft.Json.Linq.JObject objCorporateJObj = new Newtonsoft.Json.Linq.JObject();

                if (!string.IsNullOrEmpty(strGroupConfigBase))
                {
                    objGroupJObj = Newtonsoft.Json.Linq.JObject.Parse(strGroupConfigBase);
                }

                if (!string.IsNullOrEmpty(strCorporateConfigBase))
                {
                    objCorporateJObj = Newtonsoft.Json.Linq.JObject.Parse(strCorporateConfigBase);
                }

                //Merge the JSON
                if (objGroupJObj != null)
                {
                    // Merge copies the group's properties into the corporate object: a key present
                    // in both takes the group value, nested objects are merged key by key, arrays
                    // are appended, and null group values are ignored; for corporate {"a":1,"b":2}
                    // and group {"b":3} the result is {"a":1,"b":3}.
                    objCorporateJObj.Merge(objGroupJObj);
                }

                // A parse failure goes to the catch below, which logs it, and
                // feature_extended_conf_data keeps its earlier value.
                this.feature_extended_conf_data = objCorporateJObj.ToString();
                // JObject.ToString writes indented JSON, which is Base64-encoded again so the
                // field keeps the encoding it was read in.
                this.feature_extended_conf_data = KHelper.fnConvertToBase64(this.feature_extended_conf_data);
            }
            catch (Exception exp)
            {
                // A null groupConfiguration also ends up here; the exception is logged and not
                // rethrown, so the caller sees no failure.
                KHelper.fnCaptureExceptionToLogs("LicensingFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), exp);
            }
        }

        internal void fnMergeAdditionalConfiguration(string strAdditionalConfiguration)
        {
            try
            {
                // A null or empty argument leaves the configuration untouched.
                if (!string.IsNullOrEmpty(strAdditionalConfiguration))
                {
                    string strAdditionalConfigBase = KHelper.fnConvertFromBase64(strAdditionalConfiguration);
                    string strCorporateConfigBase = KHelper.fnConvertFromBase64(this.feature_extended_conf_data);

                    Newtonsoft.Json.Linq.JObject objAdditionalJObj = new Newtonsoft.Json.Linq.JObject();
                    Newtonsoft.Json.Linq.JObject objCorporateJObj = new Newtonsoft.Json.Linq.JObject();

                    if (!string.IsNullOrEmpty(strAdditionalConfigBase))
                    {
                        objAdditionalJObj = Newtonsoft.Json.Linq.JObject.Parse(strAdditionalConfigBase);
                    }

                    if (!string.IsNullOrEmpty(strCorporateConfigBase))
                    {
                        objCorporateJObj = Newtonsoft.Json.Linq.JObject.Parse(strCorporateConfigBase);
                    }

                    //Merge the JSON
                    if (objAdditionalJObj != null)
                    {
                        // For any key that both objects contain, the additional value replaces the
                        // corporate one, by the same merge rules as fnMerge.
                        objCorporateJObj.Merge(objAdditionalJObj);
                    }

                    this.feature_extended_conf_data = objCorporateJObj.ToString();
                    this.feature_extended_conf_data = KHelper.fnConvertToBase64(this.feature_extended_conf_data);
                }
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureExceptionToLogs("LicensingFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), exp);
            }
        }
    }
}
