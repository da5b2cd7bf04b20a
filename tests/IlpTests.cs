/*
 * Checks the ILP message classes against literal wire text: a Request built from a direction, ILP
 * headers, SIP headers and content must serialize byte for byte, and Response.Create must read
 * status, length and content from reply bytes or give null.
 */
using System.Text;
using Galvetro.Mediator.Ilp;
using Xunit;

namespace Galvetro.Mediator.Tests
{
    public class IlpTests
    {
        [Fact]
        public void Request_is_written_in_the_wire_format()
        {
            Request request = new Request();
            request.SetDirection(Request.Direction.Out);
            request.AddHeader(Message.HeaderType.TransactionId, "AB12");
            request.AddHeader(Message.HeaderType.DFent, "127.0.0.1:5060");
            request.AddSipHeader("SIP/2.0 200 OK");
            request.AddSipHeader("Content-Length", "3");
            request.AddSIPContent("v=0");

            // ILP headers follow the direction line, a blank line separates them from the SIP
            // part, and the content ends the text with no line break after it.
            Assert.Equal("ILP/1.0 OUT\r\nTransaction-Id: AB12\r\nDFent: 127.0.0.1:5060\r\n\r\n" +
                         "SIP/2.0 200 OK\r\nContent-Length: 3\r\n\r\nv=0",
                         Encoding.ASCII.GetString(request.GetBytes()));
        }

        [Fact]
        public void Response_gives_status_length_and_content()
        {
            Response response = Response.Create(Encoding.ASCII.GetBytes("ILP/1.0 200 OK\r\nContent-Length: 3\r\n\r\nv=0"));

            Assert.Equal("200 OK", response.Status);
            Assert.Equal("3", response.ContentLength);
            Assert.Equal("v=0", response.RawContent);
        }

        /// <summary>
        /// The first reply starts with a SIP status line instead of an ILP one; the second has an
        /// ILP status line but no Content-Length.
        /// </summary>
        [Theory]
        [InlineData("SIP/2.0 200 OK\r\nContent-Length: 0\r\n\r\n")]
        [InlineData("ILP/1.0 200 OK\r\nX: 1\r\n\r\n")]
        public void Response_without_status_line_or_length_is_none(string reply)
        {
            Assert.Null(Response.Create(Encoding.ASCII.GetBytes(reply)));
        }
    }
}
