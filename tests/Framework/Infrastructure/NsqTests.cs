/*
 * Sends a request from one MessageBus to another over NSQ and checks that the reply comes back
 * matched to it. Each bus publishes through an NsqSender on one topic and receives through an
 * NsqReceiver on the other, so requests and responses travel in opposite directions. The server
 * answers every request with "pong:" followed by its content.
 */
using System;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Communication.Messaging;
using SiteRemoteNG.Framework.Communication.Nsq.Messaging;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Serialization;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class NsqTests
    {
        [Fact]
        public async Task MessageBusRequestGetsItsResponseOverNsq()
        {
            var log = NullLogger.Logger;
            var serializer = new MessageBinarySerializer<MessageRequest, MessageResponse>(JsonTextSerializer.CreateDefault());
            // Fresh topic names on each run keep messages left by earlier runs out of this test.
            var requests = "req-" + Guid.NewGuid().ToString("N");
            var responses = "resp-" + Guid.NewGuid().ToString("N");
            var clientSender = new NsqSender(log, "127.0.0.1:4150", requests);
            var serverSender = new NsqSender(log, "127.0.0.1:4150", responses);
            var client = new MessageBus(log, clientSender, new NsqReceiver(log, "127.0.0.1:4161", responses, "client"), serializer);
            var server = new MessageBus(log, serverSender, new NsqReceiver(log, "127.0.0.1:4161", requests, "server"), serializer);
            server.RequestReceivedAsync += r => server.SendAsync(MessageResponse.Create(r, MessageResponseStatus.Ok, "pong:" + r.Content));

            await server.StartAsync();
            await client.StartAsync();
            try
            {
                var response = await DataSourceTests.Within(client.SendAsync(new MessageRequest(7, "hint", "addr", "target", "ping")));
                Assert.Equal((7, "target", "addr", "pong:ping"), (response.Id, response.Target, response.Address, response.Content));
            }
            finally
            {
                // The buses are closed before their senders are disposed.
                await client.CloseAsync();
                await server.CloseAsync();
                clientSender.Dispose();
                serverSender.Dispose();
            }
        }
    }
}
