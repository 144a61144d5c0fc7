/*
 * Sends JSON-RPC requests to the program's local HTTP endpoint and checks the JSON answer. Where a
 * request should also reach the bus, it checks the lines the gateway node process prints. Two
 * tests call JSONHelper and JSONAction directly, without HTTP. All tests share the one
 * ProgramFixture of the Program collection, so each bus-side check first takes a mark from
 * Gateway.Count and looks only at lines printed after it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using BravaTia.JSON_RPC;
using GarravanInterface_DataModel.JSON;
using Xunit;

namespace GarravanInterface.Tests
{
    [Collection("Program")]
    public class JsonRpcTests
    {
        private readonly ProgramFixture _program;

        public JsonRpcTests(ProgramFixture program)
        {
            _program = program;
        }

        /// <summary>
        /// The request JSON is URL-escaped into the request query parameter of a GET, and the call
        /// blocks on Result; each call uses its own HttpClient, disposed on return.
        /// </summary>
        private static string Request(string json)
        {
            using (var tClient = new HttpClient())
            {
                return tClient.GetStringAsync("http://127.0.0.1:44000/jsonrpc/?request=" + Uri.EscapeDataString(json)).Result;
            }
        }

        [Fact]
        public void IkeDisplayText_WritesTheTextOnTheIke()
        {
            // Taking the mark before the request keeps gateway lines from earlier tests from
            // satisfying the wait below.
            var tMark = _program.Gateway.Count;
            Assert.Equal("{\"jsonrpc\": \"2.0\", \"result\": \"\", \"id\": 1}",
                Request("{\"jsonrpc\": \"2.0\", \"method\": \"IKE.DisplayText\", \"params\": {\"Property\":\"Hello World\"}, \"id\": 1}"));
            // Waits up to 15 seconds, longer than the default five, for one gateway line holding
            // the expected frame.
            _program.Gateway.WaitFor(tMark, "68 80 23 62 30 07 48 65 6C 6C 6F 20 57 6F 72 6C 64 20", 1, 15000);
        }

        [Fact]
        public void ObcGet_AnswersTheLastValueAndAsksForAFreshOne()
        {
            // The car's message is fed first so the program has a last OutsideTemp value; the
            // request answers that value, and the wait below expects a fresh query on the bus as
            // well.
            _program.Car("80 E7 24 03 00 2B 31 32 2E 35 43");
            var tMark = _program.Gateway.Count;
            Assert.Equal("{\"jsonrpc\": \"2.0\", \"result\": \"+12.5C\", \"id\": 5}",
                Request("{\"jsonrpc\": \"2.0\", \"method\": \"OBC.Get\", \"params\": {\"Property\":\"OutsideTemp\"}, \"id\": 5}"));
            _program.Gateway.WaitFor(tMark, "3B 80 41 03 01");
        }

        [Fact]
        public void RequestWithoutParams_IsAnsweredEmpty()
        {
            // A request without a params member gets an empty body, not a JSON-RPC error object.
            Assert.Equal("", Request("{\"jsonrpc\": \"2.0\", \"method\": \"IKE.DisplayText\", \"id\": 2}"));
        }

        [Fact]
        public void JSONHelper_ParsesARequestAndRefusesOneWithoutId()
        {
            // JsonRequest takes the whole path with its query, splits the method at the dot into
            // ClassName and Methode, and keeps each param as raw JSON text, which is why Range
            // keeps its quotes.
            var tRequest = JSONHelper.JsonRequest("/jsonrpc/?request={\"jsonrpc\": \"2.0\", \"method\": \"OBC.Get\", \"params\": {\"Property\":\"Range\"}, \"id\": 12}");
            Assert.Equal(new[] { "OBC", "Get", "12" }, new[] { tRequest.ClassName, tRequest.Methode, tRequest.Id.ToString() });
            Assert.Equal(new List<string> { "\"Range\"" }, tRequest.Params);

            // Without an id the same request yields null.
            Assert.Null(JSONHelper.JsonRequest("/jsonrpc/?request={\"jsonrpc\": \"2.0\", \"method\": \"OBC.Get\", \"params\": {\"Property\":\"Range\"}}"));
        }

        [Fact]
        public void JSONAction_ResultWithQuotesStaysOneJsonString()
        {
            string tResponse = null;
            // The delegate's result holds a quote and a backslash; parsing the response shows both
            // were escaped, so the result stays one JSON string.
            new JSONAction((tMethode, tParams) => "say \"hi\" \\ " + tParams, x => { }, "OBC", x => tResponse = x)
                .CheckRequest(new JSONRequest("", "OBC", "Get", new List<string> { "Range" }, 3));
            Assert.Equal("say \"hi\" \\ Range", JsonDocument.Parse(tResponse).RootElement.GetProperty("result").GetString());
        }
    }
}
