/*
 * ProjectOnline model: the accounts that stand for subscriptions on the ProjectOnline side.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TORLENIX.QuariLia.ApiClient.Model.ProjectOnline
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Account
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
