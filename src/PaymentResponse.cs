namespace satin_nab
{
    /// <summary>
    /// The outcome of a transaction, already translated into Satin's
    /// vocabulary (approved / ErrorId).
    /// </summary>
    class PaymentResponse
    {
        /// <summary>
        /// Approved false with ErrorId 0 is a decline. A non-zero ErrorId is an error.
        /// </summary>
        public bool Approved { get; set; }
        public int ErrorId { get; set; }
        public string Message { get; set; }
        public string ResponseText { get; set; }
        public string TxnId { get; set; }
        public bool Simulated { get; set; }
    }
}
