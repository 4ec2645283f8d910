namespace TalleZa
{

    internal interface ITransport: IAsyncDisposable
    {
        /// <summary>
        /// Used to send network packets due to their inherent asynchronous nature
        /// </summary>
        /// <param name="data">Data packate to be send</param>
        /// <param name="ct">CancellationToken to monitor the close port signal</param>
        /// <returns></returns>
        Task<API_Error> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);

        /// <summary>
        /// Synchronouse blocking send - mainly ment for serial ports
        /// </summary>
        /// <param name="data">Data packate to be send</param>
        /// <param name="ct">CancellationToken to monitor the close port signal</param>
        /// <returns></returns>
        API_Error Send(ReadOnlyMemory<byte> data, CancellationToken ct = default);

        /// <summary>
        /// Reads an exact number of bytes
        /// </summary>
        /// <param name="numberOfBytes">Number of bytes expected</param>
        /// <param name="error">OUT: An error code</param>
        /// <returns></returns>
        byte[] ReadExactly(int numberOfBytes, out API_Error error);

        /// <summary>
        /// Default receiving method - uses IAsyncEnumerable with yield break statements to allow arbitrary packages
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken ct=default);

        /// <summary>
        /// Empty the input and output streams of the port
        /// </summary>
        void ClearPortBuffers();

        /// <summary>
        /// Non-blocking, synchronouse method to check if the port is open
        /// </summary>
        bool IsPortOpen { get; }

        /// <summary>
        /// Opens a port. Blocking
        /// </summary>
        /// <param name="error">OUT: An error code</param>
        /// /// <returns>bool that indicates if the method has succeeded</returns>
        bool OpenPort(out API_Error error, CancellationToken ct = default);

        /// <summary>
        /// Closes a port. Blocking
        /// </summary>
        /// <param name="error">OUT: An error code</param>
        /// /// <returns>bool that indicates if the method has succeeded</returns>
        bool ClosePort(out API_Error error);

        /// <summary>
        /// The human readable name of the transport
        /// </summary>
        string Name { get; }



    }
}
