/*
 * Tests the error report flow: a model filled with a sender and a message sends to the services
 * address read from an environment variable. With the local service running, the report lands as
 * JSON in the reports folder and the flow ends on thank-you. With the variable unset, Send returns
 * false and the flow stays on the message step with an error.
 */
using System;
using System.IO;
using Brimeto.AuthAPI.View;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimeto.RefMan.Tests
{
    public class ReportTests
    {
        private static ReportModel Filled()
        {
            var model = new ReportModel("RefMan", "1.0.0", new InvalidOperationException("drawing failed"));
            model.Email = "user@example.com";
            // Next must accept the sender and move on before a message can be set.
            Assert.True(model.Next());
            model.Message = "it broke while binding";
            return model;
        }

        [Fact]
        public void ReportLandsAtTheReportService()
        {
            // Reading Services.Url first starts the local service.
            Environment.SetEnvironmentVariable("BRIMETO_SERVICES_URL", Services.Url);
            var model = Filled();
            Assert.True(model.Send());

            Assert.Equal(ReportFlowState.Step3ThankYou, model.State);
            var report = JObject.Parse(File.ReadAllText(Path.Combine(Services.Reports, model.ReportFile)));
            Assert.Equal("user@example.com", (string)report["email"]);
            Assert.Equal("it broke while binding", (string)report["message"]);
            Assert.Contains("InvalidOperationException: drawing failed", (string)report["exception"]);
        }

        [Fact]
        public void ReportWithoutAnAddressFailsInTheModel()
        {
            Environment.SetEnvironmentVariable("BRIMETO_SERVICES_URL", null);
            var model = Filled();
            Assert.False(model.Send());
            Assert.Equal(ReportFlowState.Step2Message, model.State);
            Assert.True(model.HasError);
        }
    }
}
