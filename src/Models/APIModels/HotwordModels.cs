/*
 * Three Json.NET shapes that share the same "text" and "weight" keys: Hotword describes one entry,
 * while AddHotwordRequest and DeleteHotwordRequest carry the same two fields as request bodies.
 */
using Newtonsoft.Json;

namespace selnetor.Models.APIModels;

// 热词API请求和响应模型

public class Hotword
{
    [JsonProperty("text")]
    public string Text { get; set; }
    
    [JsonProperty("weight")]
    public int Weight { get; set; }
    
    /// <summary>
    /// Allows creating an empty Hotword that is filled through the setters, for example by a
    /// deserializer handling each list element.
    /// </summary>
    public Hotword() { }
    
    public Hotword(string text, int weight)
    {
        Text = text;
        Weight = weight;
    }
}

public class AddHotwordRequest
{
    [JsonProperty("text")]
    public string Text { get; set; }
    
    [JsonProperty("weight")]
    public int Weight { get; set; }
    
    public AddHotwordRequest(string text, int weight)
    {
        Text = text;
        Weight = weight;
    }
}

public class DeleteHotwordRequest
{
    [JsonProperty("text")]
    public string Text { get; set; }
    
    [JsonProperty("weight")]
    public int Weight { get; set; }
    
    public DeleteHotwordRequest(string text, int weight)
    {
        Text = text;
        Weight = weight;
    }
}
