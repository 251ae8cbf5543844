/*
 * Base class for the integration processors; it supplies KeyRandom for random credentials.
 */
using System;
using System.Security.Cryptography;

namespace RaldeNo.Integration.Service.Integration.Processors
{
    public class IntegrationProcessor
    {
        protected static Random Random = new Random();

        private static readonly RandomNumberGenerator SecureRandom = new RNGCryptoServiceProvider();

        protected string KeyRandom()
        {
            var bytes = new byte[4];
            SecureRandom.GetBytes(bytes);
            // Four random bytes form a uint that is taken modulo 8888, giving 0 to 8887. The
            // result therefore runs from 1111 to 9998 and always has four digits.
            var value = BitConverter.ToUInt32(bytes, 0) % (9999u - 1111u);
            return (1111u + value).ToString();
        }
    }
}
