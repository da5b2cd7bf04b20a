/*
 * Extends the SIP server transaction with a FentInfo context object and a stable string key for
 * the transaction. The key is the MD5 of the concatenation of four parts of the request: the From
 * header value, the To tag, the CSeq value and the Call-ID value. Any part that is missing is
 * simply skipped. The key is computed once on first read and then cached, so it must not be read
 * before Request is available. MyMD5 collects the text, encodes it as UTF-16, hashes it and
 * returns 32 uppercase hex digits.
 */
using System.Text;
using Microsoft.Rtc.Sip;
using System.Security.Cryptography;

namespace Galvetro.Mediator
{
    /// <summary>
    /// To allow storage of FE-info in the server transaction, we derive this class from the basic ServerTransaction.
    /// </summary>
    [DefaultRTCClassAttribute]
    public class ServerTransactionWithCtx : ServerTransaction
    {
        protected string hash = null;

        public FentInfo fentInfo = null;

        public ServerTransactionWithCtx()
        {
            fentInfo = new FentInfo(null, null);
        }

        /// <summary>
        /// Hash code to be able to find the original client transaction between responses.
        /// Cannot handle forked requests!!
        /// Could have user a UID the first time it's created, or e.g. the Via-header, but I chose
        /// to store a couple of parts together to make a MD5-sum unique for each transaction.
        /// </summary>
        public string Hash {
            get {
                // The hash is computed only on first access. Header changes made after that are
                // not reflected in the cached value.
                if (hash == null) {
                    hash = CalculateHash();
                }
                return hash;
            }
        }

        private string CalculateHash() {
            Header h;
            MyMD5 md5 = new MyMD5();

            // The parts are appended in a fixed order: From, To tag, CSeq, Call-ID. Changing the
            // order or the set of parts changes every key this method produces.
            h = Request.AllHeaders.FindFirst(Header.StandardHeaderType.FromHeader);
            if (h != null) {
                md5.Update(h.Value);
            }

            h = Request.AllHeaders.FindFirst(Header.StandardHeaderType.ToHeader);
            if (h != null) {
                // Only the To header's tag parameter is used, not the whole To value, and it is
                // skipped when the request has no tag yet.
                string tag = h.Parameters.Get("tag");
                if (tag != null) {
                    md5.Update(tag);
                }
            }

            h = Request.AllHeaders.FindFirst(Header.StandardHeaderType.CSeqHeader);
            if (h != null) {
                md5.Update(h.Value);
            }

            h = Request.AllHeaders.FindFirst(Header.StandardHeaderType.CallIdHeader);
            if (h != null) {
                md5.Update(h.Value);
            }

            return md5.Final();
        }

        #region MD5 handling
        internal class MyMD5 {
            private StringBuilder _str;

            public MyMD5() {
                _str = new StringBuilder();
            }

            public void Update(string s) {
                _str.Append(s);
            }

            public string Final() {
                Encoder encoder = System.Text.Encoding.Unicode.GetEncoder();
                // UTF-16 encoding produces exactly two bytes per char, so this buffer matches the
                // encoded length.
                byte[] dataBytes = new byte[_str.Length * 2];
                encoder.GetBytes(_str.ToString().ToCharArray(), 0, _str.Length, dataBytes, 0, true);
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] digest = md5.ComputeHash(dataBytes);
                md5.Clear();
                StringBuilder strBuf = new StringBuilder();
                for (int i = 0; i < digest.Length; i++)
                {
                    // X2 writes each digest byte as two uppercase hex digits, so 0x0A becomes "0A"
                    // and the 16-byte digest becomes a 32-character string.
                    strBuf.Append(digest[i].ToString("X2"));
                }
                return strBuf.ToString();
            }
        }
        #endregion
    }
}
