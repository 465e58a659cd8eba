/*
 * Checks the Json helper in both directions. Serialize turns a string dictionary into one flat,
 * whitespace-free JSON object. GetFloatingInfoReturn.Deserialize binds the nested floatingInfoData
 * and errorInfo objects and accepts the error code either as a number or as an enum name.
 */
using System.Collections.Generic;
using Xunit;

namespace TelroLix.Tests
{
    public class JsonTests
    {
        [Fact]
        public void SerializeGivesTheFlatObject()
        {
            Dictionary<string, string> para = new Dictionary<string, string>();
            para["serialNo"]   = "SN-1001";
            para["licenceKey"] = "KEY-1";

            // The expected text relies on the keys coming out in the order they were added.
            Assert.Equal("{\"serialNo\":\"SN-1001\",\"licenceKey\":\"KEY-1\"}", Json.Serialize(para));
        }

        [Fact]
        public void FloatingInfoReplyBindsDataAndErrorCodeAsNumberOrName()
        {
            Json.GetFloatingInfoReturn reply = Json.GetFloatingInfoReturn.Deserialize(
                "{\"floatingInfoData\":{\"endDate\":\"2027-01-31\",\"key\":\"K64\",\"freeLicences\":3,\"maxLicences\":5}," +
                "\"errorInfo\":{\"errorCode\":13,\"errorMessage\":\"no seat left\"}}");
            Assert.Equal("2027-01-31", reply.floatingInfoData.endDate);
            Assert.Equal("K64", reply.floatingInfoData.key);
            Assert.Equal(3, reply.floatingInfoData.freeLicences);
            Assert.Equal(5, reply.floatingInfoData.maxLicences);
            // The numeric 13 must map to ERR_NO_LICENCE_LEFT, so the enum's values have to match
            // the portal's codes.
            Assert.Equal(PortalLM.ErrorCode.ERR_NO_LICENCE_LEFT, reply.errorInfo.errorCode);
            Assert.Equal("no seat left", reply.errorInfo.errorMessage);

            reply = Json.GetFloatingInfoReturn.Deserialize("{\"errorInfo\":{\"errorCode\":\"ERR_WRONG_KEY\",\"errorMessage\":\"wrong key\"}}");
            // A reply holding only errorInfo leaves floatingInfoData null, so callers must check
            // it before reading seats.
            Assert.Null(reply.floatingInfoData);
            Assert.Equal(PortalLM.ErrorCode.ERR_WRONG_KEY, reply.errorInfo.errorCode);
        }
    }
}
