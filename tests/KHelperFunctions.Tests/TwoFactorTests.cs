/*
 * Exercises the two-factor helpers against a per-test key folder and a file outbox. App devices
 * are paired with a generated secret, and SMS devices are paired with a code texted to the number.
 * OTPs are then checked against whatever devices the login has. Codes are computed in the test
 * from the same secret with TOTP libraries, and SMS codes are read back from the outbox files, so
 * each step compares what the helpers produced with what a user would type. The last test sends
 * the pairing SMS in a second AppDomain whose configuration blanks the outbox setting, since
 * appSettings are read per domain.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using KHelperFunctions;
using Xunit;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// Two-factor functions of TwoFactorFunctions: app pairing, OTP validation, SMS pairing and the login SMS
    /// (the MessageBird stand-in's outbox is the appSetting sms_outbox_folder).
    /// </summary>
    [Collection("Library")]
    public class TwoFactorTests
    {
        #region Helpers
        /// <summary>
        /// Deletes the named folder under the test root recursively and recreates it, so a test
        /// starts without key files left by an earlier run; the path is returned as the key folder
        /// the helpers read and write.
        /// </summary>
        private static string fnFreshFolder(string strName)
        {
            string strPath = Path.Combine(TestFolders.Root, "twofactor", strName);
            if (Directory.Exists(strPath)) { Directory.Delete(strPath, true); }
            Directory.CreateDirectory(strPath);
            return strPath;
        }

        /// <summary>
        /// Computes the PIN at call time from the secret, the same value a paired app would display
        /// in the current time step.
        /// </summary>
        private static string fnPin(string strSecret)
        {
            return new Google.Authenticator.TwoFactorAuthenticator().GetCurrentPIN(strSecret);
        }

        /// <summary>
        /// Adds half the code range and wraps with modulo, so the result is six digits and never
        /// equals the current PIN: "734120" gives 1234120 % 1000000 = "234120", and "500007" wraps
        /// to 7, which D6 pads to "000007".
        /// </summary>
        private static string fnWrongPin(string strSecret)
        {
            return ((int.Parse(fnPin(strSecret)) + 500000) % 1000000).ToString("D6");
        }

        private static string fnOutbox()
        {
            // The folder the SMS gateway writes messages to, read from the test's appSettings; it
            // is null when the key is missing.
            return ConfigurationManager.AppSettings["sms_outbox_folder"];
        }

        /// <summary>
        /// Removes the outbox entries of a number (as the gateway writes it, without "+").
        /// </summary>
        private static void fnClearOutbox(string strNumber)
        {
            // Created first because Directory.GetFiles throws on a folder that does not exist, as
            // on a first run before any SMS is sent.
            Directory.CreateDirectory(fnOutbox());
            foreach (string strFile in Directory.GetFiles(fnOutbox(), strNumber + "_*.txt")) { File.Delete(strFile); }
        }

        /// <summary>
        /// The six-digit code of the one outbox entry of a number whose body starts with strBodyStart.
        /// </summary>
        private static string fnCodeFromOutbox(string strNumber, string strBodyStart)
        {
            // Each outbox file is read as lines: the recipient is on the second line and the body
            // on the third. Single fails the test when no entry, or more than one entry, for this
            // number starts with the given body, so callers clear the outbox before sending.
            string[] arrLines = Directory.GetFiles(fnOutbox(), strNumber + "_*.txt").Select(File.ReadAllLines)
                .Single(arrEntry => arrEntry[2].StartsWith("body: " + strBodyStart));
            Assert.Equal("recipient: " + strNumber, arrLines[1]);
            // The code is the six digits between " is " and the full stop; for a body ending "is
            // 042917." it returns "042917", and without a match Groups[1].Value is an empty
            // string.
            return Regex.Match(arrLines[2], " is ([0-9]{6})\\.").Groups[1].Value;
        }
        #endregion

        [Fact]
        public void AppIsPairedItsCodeValidatesAndUnpairingRemovesIt()
        {
            // A fresh folder named for the test keeps its key files apart from the other tests'
            // logins.
            string strKeys = fnFreshFolder("app"), strLogin = "twofactor-app@twofactor.test", strPath, strError;
            string strSecret = TwoFactorFunctions.GenerateKey();
            // GenerateKey is expected to return twenty lowercase letters; the same string is then
            // used as the TOTP secret for fnPin.
            Assert.Matches("^[a-z]{20}$", strSecret);
            // fnGenerate2FAKey stores the text it is given verbatim in the login's _2fatemp.txt
            // file, which the next line reads back.
            Assert.True(TwoFactorFunctions.fnGenerate2FAKey(strKeys, strLogin, "sealed-secret", out strPath, out strError));
            Assert.Equal("sealed-secret", File.ReadAllText(Path.Combine(strKeys, strLogin + "_2fatemp.txt")));

            Assert.True(TwoFactorFunctions.fnPairDevice(strKeys, strLogin, "twofactor-dev-1", "Phone One", strSecret, "Quatefen", out strError));
            Assert.True(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(strKeys, strLogin, "twofactor-dev-1", out strError));
            deviceinfo oDevice = TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(strKeys, strLogin, out strError).Single();
            Assert.Equal(new[] { "twofactor-dev-1", "Phone One", "APP" }, new[] { oDevice.deviceId, oDevice.deviceName, oDevice.twofatype });
            // The pairing file must not hold the secret in plain text, so the check is on the raw
            // file contents.
            Assert.DoesNotContain(strSecret, File.ReadAllText(Path.Combine(strKeys, strLogin + "_2fa.txt")));

            // With one app device paired, the PIN of its secret validates, and the error string
            // comes back empty rather than null.
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strKeys, fnPin(strSecret), strLogin, out strError));
            Assert.Equal("", strError);

            Assert.True(TwoFactorFunctions.fnRemoveDevicefor2FA(strKeys, strLogin, "twofactor-dev-1", out strError));
            // After removal the device is neither reported as paired nor listed, and the list is
            // empty rather than null.
            Assert.False(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(strKeys, strLogin, "twofactor-dev-1", out strError));
            Assert.Empty(TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(strKeys, strLogin, out strError));
        }

        [Fact]
        public void WrongOrEmptyCodesAreRefusedAndDevicesAreCheckedPerLogin()
        {
            string strKeys = fnFreshFolder("rules"), strLogin = "twofactor-rules@twofactor.test", strError;
            string strSecret = TwoFactorFunctions.GenerateKey();
            // No 2FA file: the login has no second factor, any code passes.
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strKeys, "000000", strLogin, out strError));
            // Across this test and the next, the three strings read as: 2FA on, an SMS device
            // paired, and that device's phone. A login without a file reports "False", "False" and
            // an empty phone.
            Assert.Equal(new[] { "False", "False", "" }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strKeys, strLogin));
            // Removal on a login with no 2FA file fails with its own message instead of succeeding
            // as a no-op.
            Assert.False(TwoFactorFunctions.fnRemoveDevicefor2FA(strKeys, strLogin, "twofactor-dev-1", out strError));
            Assert.Equal("This user is not registered for 2FA", strError);

            TwoFactorFunctions.fnPairDevice(strKeys, strLogin, "twofactor-dev-1", "Phone One", strSecret, "Quatefen", out strError);
            // Pairing the same device id twice is refused; only the start of the message is fixed.
            Assert.False(TwoFactorFunctions.fnPairDevice(strKeys, strLogin, "twofactor-dev-1", "Phone One", strSecret, "Quatefen", out strError));
            Assert.StartsWith("Device Already Paired.", strError);
            // A second device with its own secret pairs beside the first, so one login can hold
            // several app devices.
            Assert.True(TwoFactorFunctions.fnPairDevice(strKeys, strLogin, "twofactor-dev-2", "Phone Two", TwoFactorFunctions.GenerateKey(), "Quatefen", out strError));
            Assert.Equal(new[] { "True", "False", "" }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strKeys, strLogin));

            // A six-digit code that differs from the first device's current PIN is refused with
            // "Invalid OTP". An empty code fails with a different message, "OTP Not Valid".
            Assert.False(TwoFactorFunctions.fnValidDateOTP(strKeys, fnWrongPin(strSecret), strLogin, out strError));
            Assert.Equal("Invalid OTP", strError);
            Assert.False(TwoFactorFunctions.fnValidDateOTP(strKeys, "", strLogin, out strError));
            Assert.Equal("OTP Not Valid", strError);

            // Pairing checks match on device id: an id never paired for this login is not reported
            // as paired.
            Assert.False(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(strKeys, strLogin, "twofactor-unknown", out strError));
            // Removing an unknown device leaves the paired ones.
            Assert.True(TwoFactorFunctions.fnRemoveDevicefor2FA(strKeys, strLogin, "twofactor-unknown", out strError));
            Assert.Equal(2, TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(strKeys, strLogin, out strError).Count);
        }

        [Fact]
        public void PhoneIsPairedByTheSmsCodeAndReceivesTheLoginCode()
        {
            // The phone is stored with "+", while the outbox file names and recipient lines use
            // the number without it, hence the two forms below.
            string strKeys = fnFreshFolder("sms"), strLogin = "twofactor-sms@twofactor.test", strPhone = "+447009100001", strError, strSecret;
            // Clearing first keeps fnCodeFromOutbox's single-entry rule true when the test reruns
            // against the same outbox.
            fnClearOutbox("447009100001");
            Assert.True(TwoFactorFunctions.fnSendOTPfor2FAPairing(strKeys, strLogin, strPhone, out strError));
            string strPairingCode = fnCodeFromOutbox("447009100001", "OTP for device pairing is ");

            // A code shifted by half the range, as in fnWrongPin, is refused, and the secret is
            // handed out only on a match.
            Assert.False(TwoFactorFunctions.fnValidateOTPfor2FAPairing(strKeys, strLogin, ((int.Parse(strPairingCode) + 500000) % 1000000).ToString("D6"), out strError, out strSecret));
            Assert.Equal("Invalid OTP", strError);
            Assert.True(TwoFactorFunctions.fnValidateOTPfor2FAPairing(strKeys, strLogin, strPairingCode, out strError, out strSecret));
            // The texted pairing code equals the current PIN of the secret returned on success, so
            // the SMS code is a TOTP of that secret and an app holding it would agree.
            Assert.Equal(strPairingCode, fnPin(strSecret));

            // The optional last argument "SMS" marks the device type, and the phone number is
            // passed as the device name.
            Assert.True(TwoFactorFunctions.fnPairDevice(strKeys, strLogin, "twofactor-sms-device", strPhone, strSecret, "Quatefen", out strError, "SMS"));
            Assert.True(TwoFactorFunctions.fnCheckIfTheMobileIsAlreadyPaired(strKeys, strLogin, strPhone));
            Assert.False(TwoFactorFunctions.fnCheckIfTheMobileIsAlreadyPaired(strKeys, strLogin, "+447009100002"));
            Assert.Equal(new[] { "True", "True", strPhone }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strKeys, strLogin));

            Assert.True(TwoFactorFunctions.fnSendOTPforAuthenticationWhileLogin(strKeys, strLogin, out strError));
            // The login SMS is read back by its own body prefix, so the earlier pairing entry for
            // the same number does not trip Single.
            string strLoginCode = fnCodeFromOutbox("447009100001", "OTP for Quatefen Manager Login is ");
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strKeys, strLoginCode, strLogin, out strError));

            // the SMS says the code is valid for 5 minutes: one sent 4.5 minutes ago passes, one 6 minutes ago not
            OtpNet.Totp oTotp = new OtpNet.Totp(System.Text.Encoding.UTF8.GetBytes(strSecret));
            // Totp's defaults give 30-second steps, so 270 seconds back is 9 steps before now and
            // must pass, while 6 minutes back is 12 steps and must fail. The accepted window
            // therefore covers at least 9 past steps and fewer than 12.
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strKeys, oTotp.ComputeTotp(DateTime.UtcNow.AddSeconds(-270)), strLogin, out strError));
            Assert.False(TwoFactorFunctions.fnValidDateOTP(strKeys, oTotp.ComputeTotp(DateTime.UtcNow.AddMinutes(-6)), strLogin, out strError));
            Assert.Equal("Invalid OTP", strError);
        }

        [Fact]
        public void UndeliveredSmsIsNotReportedAsSent()
        {
            // A domain whose config has no outbox: there the gateway stand-in answers DeliveryFailed.
            XmlDocument oConfig = new XmlDocument();
            // The running domain's configuration file is loaded as XML and only the outbox setting
            // is blanked, so every other setting stays as in the tests above.
            oConfig.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            ((XmlElement)oConfig.SelectSingleNode("/configuration/appSettings/add[@key='sms_outbox_folder']")).SetAttribute("value", "");
            // The config is written into the fresh "undelivered" folder, which also serves as the
            // key folder fnSendPairingSms passes.
            string strConfig = Path.Combine(fnFreshFolder("undelivered"), "nooutbox.config");
            oConfig.Save(strConfig);
            // A new AppDomain with that file as its configuration gets its own
            // ConfigurationManager, so the blank outbox applies there without touching this
            // domain's settings.
            AppDomain oDomain = AppDomain.CreateDomain("twofactor-nooutbox", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = strConfig });
            try
            {
                // DoCallBack takes a static method with no captured state. The result comes back
                // through the domain's named data slot instead of a return value.
                oDomain.DoCallBack(fnSendPairingSms);
                Assert.Equal(false, oDomain.GetData("sent"));
            }
            finally
            {
                // Unloading in finally frees the domain even when the assertion fails.
                AppDomain.Unload(oDomain);
            }
        }

        private static void fnSendPairingSms()
        {
            string strError;
            // Runs inside the second domain: the key folder path is rebuilt there from
            // TestFolders.Root, and the send's result is stored under "sent" for the calling
            // domain to read.
            AppDomain.CurrentDomain.SetData("sent", TwoFactorFunctions.fnSendOTPfor2FAPairing(Path.Combine(TestFolders.Root, "twofactor", "undelivered"),
                "twofactor-fail@twofactor.test", "+447009100003", out strError));
        }
    }
}
