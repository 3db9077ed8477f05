/*
 * Posts user feedback as JSON, adding the app version and platform, on a request built by the
 * cloud account service, and then checks that the server's receipt echoes the same id.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
namespace VelriLia.Services;
internal static class FeedbackClient{
static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(30)};
public static async Task SendAsync(string id,string message,string kind="suggestion"){
using var request=await CloudAccountService.Current.CreateFeedbackRequestAsync();
request.Content=JsonContent.Create(new{id,message,kind,appVersion=AppInfo.Current.VersionString,platform=DeviceInfo.Current.Platform.ToString()});
using var response=await Http.SendAsync(request);
// Unauthorized and rate-limited replies throw localized InvalidOperationException messages, and
// any other failure status throws HttpRequestException.
if(response.StatusCode==HttpStatusCode.Unauthorized)throw new InvalidOperationException(L.Get("S1371"));
if(response.StatusCode==HttpStatusCode.TooManyRequests)throw new InvalidOperationException(L.Get("S1435"));
if(!response.IsSuccessStatusCode)throw new HttpRequestException("Feedback request failed");
var receipt=await response.Content.ReadFromJsonAsync<FeedbackReceipt>();
// A missing body or a mismatched receipt id counts as failure even after a success status.
if(receipt?.Id!=id)throw new HttpRequestException("Invalid feedback acknowledgement");
}
sealed record FeedbackReceipt(string Id);
}
