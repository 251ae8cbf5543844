/*
 * Offers blocking versions of a few Amazon SQS calls on an injected IAmazonSQS client. Each method
 * starts the async SDK call and waits with GetAwaiter().GetResult(), which rethrows the SDK's own
 * exception rather than an AggregateException. The two lookup methods report a missing queue as
 * false or null; every other failure propagates.
 */
using System.Collections.Generic;
using Amazon.SQS;
using Amazon.SQS.Model;

namespace RaldeNo.Services.Integrator.Services
{
    public class AwsSqsService
    {
        private IAmazonSQS _client;

        public AwsSqsService(IAmazonSQS client)
        {
            _client = client;
        }

        public bool QueueExists(string queueName)
        {
            GetQueueUrlRequest request = new GetQueueUrlRequest(queueName);

            try
            {
                // Only the absence of an exception matters here; the returned URL is discarded.
                _client.GetQueueUrlAsync(request).GetAwaiter().GetResult();
                return true;
            }
            catch (QueueDoesNotExistException)
            {
                return false;
            }
        }

        public string GetQueueUrl(string queueName)
        {
            GetQueueUrlRequest request = new GetQueueUrlRequest(queueName);

            try
            {
                GetQueueUrlResponse response = _client.GetQueueUrlAsync(request).GetAwaiter().GetResult();

                return response == null ? null : response.QueueUrl;
            }
            catch (QueueDoesNotExistException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the new queue's URL, or null when the SDK call gives no response object.
        /// </summary>
        public string CreateQueue(string queueName)
        {
            CreateQueueRequest request = new CreateQueueRequest(queueName);
            CreateQueueResponse response = _client.CreateQueueAsync(request).GetAwaiter().GetResult();

            return response == null ? null : response.QueueUrl;
        }

        public string SendMessage(string message, string queueUrl)
        {
            SendMessageRequest request = new SendMessageRequest()
            {
                QueueUrl = queueUrl,
                MessageBody = message
            };

            SendMessageResponse response = _client.SendMessageAsync(request).GetAwaiter().GetResult();

            return response == null ? null : response.MessageId;
        }

        public List<Message> ReceiveMessages(string queueUrl)
        {
            ReceiveMessageRequest request = new ReceiveMessageRequest(queueUrl);
            // Ten is the largest batch a single SQS receive returns; received messages are not
            // deleted by this method.
            request.MaxNumberOfMessages = 10;

            ReceiveMessageResponse response = _client.ReceiveMessageAsync(request).GetAwaiter().GetResult();

            return response == null ? null : response.Messages;
        }
    }
}
