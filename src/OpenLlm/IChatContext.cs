namespace QuaraNo.Common.OpenLlm
{
    /// <summary>
    /// One chat conversation with an LLM backend, plus embeddings for the same model.
    /// </summary>
    public interface IChatContext
    {
        #region Completions
        /// <summary>
        /// Message to the LLM with streamed results
        /// </summary>
        /// <param name="message">Message to the LLM</param>
        /// <param name="onOutput">Callback for every message received from the LLM</param>
        /// <returns>Action result</returns>
        Task<ResultModel<string>> StreamChat(string message, Action<string> onOutput);

        /// <summary>
        /// Message to the LLM
        /// </summary>
        /// <param name="message">Message to the LLM</param>
        /// <returns>Response from the LLM</returns>
        Task<ResultModel<string>> Chat(string message);

        /// <summary>
        /// Message to the LLM
        /// </summary>
        /// <param name="message">Message to the LLM</param>
        /// <returns>Response from the LLM</returns>
        Task<ResultModel<string>> Chat(string message, CancellationToken cancellation);
        #endregion

        #region Embeddings
        /// <summary>
        /// Create embeddings for the given text
        /// </summary>
        /// <param name="text">The text to process</param>
        /// <returns>The embeddings. Null if not supported by the implementation or the text can not be converted into embeddings</returns>
        Task<ResultModel<ChatEmbeddings>> Embeddings(string text);

        /// <summary>
        /// Create embeddings for the given text
        /// </summary>
        /// <param name="text">The text to process</param>
        /// <returns>The embeddings. Null if not supported by the implementation or the text can not be converted into embeddings</returns>
        Task<ResultModel<ChatEmbeddings>> Embeddings(string text, CancellationToken cancellation);
        #endregion

        /// <summary>
        /// Takes the file's text itself, not a path to read.
        /// </summary>
        void AddUserMessageFileContent(string filename, string fileContent);

        /// <summary>
        /// Max tokens allowed by the implementation
        /// </summary>
        int? EmbeddingsMaxTokens { get; }

        /// <summary>
        /// Max supported tokens by the implementation
        /// </summary>
        int? ContextSize { get; }

        /// <summary>
        /// Callers should not assume this reflects later changes to the conversation.
        /// </summary>
        List<string> ToList();
    }
}
