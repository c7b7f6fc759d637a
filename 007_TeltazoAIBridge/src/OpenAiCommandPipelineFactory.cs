/*
 * Loads settings once and builds a pipeline whose transcriber and interpreter share those settings
 * and one HttpClient with a 90-second timeout; AiCommandTools.Default is used when no tools are
 * passed.
 */
using System;
using System.Net.Http;

namespace Teltazo.AIBridge
{
    /// <summary>Builds the live OpenAI pipeline for an AIBridge execution.</summary>
    public static class OpenAiCommandPipelineFactory
    {
        public static AiCommandPipeline Create(AiCommandTools? tools = null)
        {
            var settings = OpenAiSettings.Load();
            var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            return new AiCommandPipeline(
                tools ?? AiCommandTools.Default,
                new OpenAiAudioTranscriber(settings, httpClient),
                new OpenAiCommandInterpreter(settings, httpClient));
        }
    }
}
