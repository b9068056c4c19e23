// The library's example: builds bot responses from JSON input, prints each as JSON, then draws two ids.
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Builds one response of each kind from inline JSON (plain text, a two-card carousel, a two-option
// dropdown and a two-choice single choice), then prints them and two ids.
BotResponse[] responses =
{
    new BotResponse().SetText(JObject.Parse("{text:'Hello there!'}")),
    new BotResponse().SetCarousel(JObject.Parse("{items:[{title:'Shoes',subtitle:'Size 42',image:'https://images.example/shoes.png',actions:[{title:'Buy'}]},"
        + "{title:'Bag',subtitle:'Leather',image:'https://images.example/bag.png',actions:[{title:'Buy'}]}]}")),
    new BotResponse().SetDropdown(JObject.Parse("{message:'Pick a city',options:[{label:'Jakarta',value:'jkt'},{label:'Bandung',value:'bdg'}]}")),
    new BotResponse().SetSingeChoice(JObject.Parse("{text:'Pick a size',choices:[{title:'Small',value:'S'},{title:'Large',value:'L'}]}"))
};
// Each response is written with Json.NET's default settings, so every public field and property
// appears in the output.
foreach (var response in responses)
    Console.WriteLine(JsonConvert.SerializeObject(response));
// These are two calls in a row, and the tests expect the second id to be strictly larger than the
// first.
Console.WriteLine(IdGenerator2.NextId());
Console.WriteLine(IdGenerator2.NextId());
