/*
 * Builds an RSA object from a fixed public key embedded as Base64 modulus and exponent.
 */
using System;
using System.Security.Cryptography;

namespace RaftNavigator {
    public static class ReleaseTrust {
        /// <summary>
        /// Each call creates a new instance, which the caller owns and must dispose. With no
        /// private parameters it can verify signatures but cannot sign.
        /// </summary>
        public static RSA PublicKey() { var rsa = RSA.Create(); rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String("6GBILg+BkTmDi57y87mxaoSiE1+U8Rm2EZ1qL3dAHKIJfKJpYkhRrmng5VOvD0EANkmi2j0/Aj/8eib/+Y8hZHSOcrEwf543k7rj2AIlVhJKhM5p08QKXSxPHJ2s8v39bknzbCGQTZyumTR0QmIjVpon/fGZIUzVHhY5i5JdpTXeGQVzn5l8EAWU+1iErc3CTQ+xedkUA9EzaZ2msOO76de59WvvVXS4MzPCK1P50AHLi6zDJI0uu/fqiwHlf7Kz/TKv6EkyXbwmM1RJzifDkXKq62W9iZCNQvbjDfziiKL6/m08KmNbyJIPeU5xzCO5mgympDgWWHf3vQ30SA3BFBF1ZRsKV8Yl+JzcD+UJNSaCxdPROltKsKjzLWcYNR/EHISz1HM1xd60eiEFS5aIFVFKuy92bqaEj17hQZc8Mhqt1nw2sPSYdDD1YvIyz9lna62iWdQHm1o5W3mJEiV7OiMYpIVgI2SuTJvw1oiViSYkyFqQVen3u2W/phIcqlPN"), Exponent = Convert.FromBase64String("AQAB") }); return rsa; }
    }
}
