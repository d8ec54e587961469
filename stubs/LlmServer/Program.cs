// Stand-in LLM server, not a real Ollama or OpenAI server: see LlmServerApp.cs.
// Start: dotnet run --project stubs/LlmServer -- --urls http://127.0.0.1:11434 [--api-key KEY]
LlmServer.LlmServerApp.Create(args).Run();
