/*
 * Drives the SQS wrapper end to end against the host started by StandIn. A queue is first absent,
 * then created and found by name with the same URL. Two messages come back in send order with
 * matching ids. An unknown name yields false and a null URL rather than an exception.
 */
using Amazon.Runtime;
using Amazon.SQS;
using RaldeNo.Services.Integrator.Services;
using Xunit;

namespace Integrator.Tests
{
    public class SqsTests
    {
        [Fact]
        public void QueueIsCreatedAndMessagesGoThroughIt()
        {
            using var standIn = new StandIn();
            // ServiceURL sends every SDK call to the host's sqs path, so queue traffic goes to the
            // in-process host started above.
            var client = new AmazonSQSClient(new BasicAWSCredentials("x", "x"), new AmazonSQSConfig { ServiceURL = standIn.BaseUrl + "sqs" });
            var sqs = new AwsSqsService(client);

            Assert.False(sqs.QueueExists("reservations"));
            string queueUrl = sqs.CreateQueue("reservations");
            Assert.True(sqs.QueueExists("reservations"));
            Assert.Equal(queueUrl, sqs.GetQueueUrl("reservations"));

            string id1 = sqs.SendMessage("{\"room\":101}", queueUrl);
            string id2 = sqs.SendMessage("checkout 102", queueUrl);
            var messages = sqs.ReceiveMessages(queueUrl);
            // Asserting both bodies and ids as ordered arrays checks that receive order follows
            // send order.
            Assert.Equal(new[] { "{\"room\":101}", "checkout 102" }, messages.Select(m => m.Body));
            Assert.Equal(new[] { id1, id2 }, messages.Select(m => m.MessageId));

            Assert.False(sqs.QueueExists("no-such-queue"));
            Assert.Null(sqs.GetQueueUrl("no-such-queue"));
        }
    }
}
