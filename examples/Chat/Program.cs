// Example: chats through IChatContext. Arguments: ollama|openai BASE_URL MODEL.
// Reads lines from standard input and streams each answer to standard output; ends at an empty line or the end of input.
using QuaraNo.Common.OpenLlm;
using QuaraNo.Common.OpenLlm.Ollama;
using QuaraNo.Common.OpenLlm.OpenAI;

// Any first argument other than "openai" picks Ollama. Fewer than three arguments throw
// IndexOutOfRangeException.
IChatContext chat = args[0] == "openai"
  ? new OpenAiChatContext(args[2], null, 1) { BaseUrl = args[1] }
  : new OllamaChatContext { BaseUrl = args[1], LanguageModel = args[2] };

while (Console.ReadLine() is string line && line != "")
{
  await chat.StreamChat(line, Console.Write);
  Console.WriteLine();
}
