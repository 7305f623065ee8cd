/*
 * Declares a private value type nested in GatherFTDNA that carries three flags, an attempt count
 * and raw body text together.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DatabaseCore;
using HtmlAgilityPack;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// Being a struct, a default instance has every flag false, WrongAttempts zero and RawBody
        /// null.
        /// </summary>
        private struct VerifyCodeResult
        {
            public bool Success;
            public bool WrongCode;
            public bool LockedOut;
            public int WrongAttempts;
            public string RawBody;
        }
    }
}
