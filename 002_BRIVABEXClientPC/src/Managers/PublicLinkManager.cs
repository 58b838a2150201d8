/*
 * Requests a public link for a virtual file through the client gateway and turns the outcome into
 * user feedback: a toast event, a mailto message opened by the shell, or a clipboard copy.
 * CreatePublicLink builds a PublicLinkCreationResult from the API reply and passes it to
 * ProcessLinkCreationResult, which other callers can also use directly. GetCompanySettings
 * separately looks up one company by id among those the user gateway returns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using ApiInterface;
using ApiInterface.Dtos;
using Caliburn.Micro;
using Common;
using Common.Events.Messages;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.Managers
{
  public class PublicLinkManager
  {
    private readonly ClientGatewayApiClient _clientGatewayApiClient;
    private readonly IEventAggregator _eventAggregator;
    private readonly UserGatewayApiClient _userGatewayApiClient;

    public PublicLinkManager(IEventAggregator eventAggregator, ClientGatewayApiClient clientGatewayApiClient,
      UserGatewayApiClient userGatewayApiClient)
    {
      _eventAggregator = eventAggregator;
      _clientGatewayApiClient = clientGatewayApiClient;
      _userGatewayApiClient = userGatewayApiClient;
    }

    /// <summary>
    /// Picks one outcome in a fixed order: disconnected, forbidden, missing link, email, clipboard.
    /// The status checks come before the null-link check, so a failed request, whose link is null,
    /// shows the offline or rights toast instead of the not-uploaded warning.
    /// </summary>
    public void ProcessLinkCreationResult(bool email, PublicLinkCreationResult creationResult)
    {
      var publicLink = creationResult.FullLink;
      var fileName = creationResult.FileName;
      var status = creationResult.Status;
      if (status == PublicLinkCreationStatus.Disconnected)
      {
        _eventAggregator.PublishOnUIThread(new ShowOfflineToastMessage());
      }
      else if (status == PublicLinkCreationStatus.Forbidden)
      {
        _eventAggregator.PublishOnUIThread(new ToastEvent
          {
            MessageId = "l_NotAllowed",
            ToastEventType = ToastEventType.Warn,
            Data1 = Resources.ShareRights
          }
        );
      }
      else if (publicLink == null)
      {
        _eventAggregator.PublishOnUIThread(new ToastEvent
        {
          ToastEventType = ToastEventType.Warn,
          Data1 = Resources.FileNotUploadedYet
        });
      }
      else if (email)
      {
        // Both values are URL-encoded so characters such as & or = in a file name or link cannot
        // break up the mailto query; the trailing %0D%0A adds a line break after the link in the
        // body.
        var shareFileUrl = HttpUtility.UrlEncode(fileName);
        var link = HttpUtility.UrlEncode(publicLink);
        var emailUrl = "mailto:?&subject=" + string.Format("{0}&body={1}%0D%0A", shareFileUrl, link);
        Process.Start(emailUrl);
      }
      else
      {
        // Clipboard access is queued to the UI thread, and the toast below is published without
        // waiting for it.
        Execute.OnUIThreadAsync(() => { System.Windows.Clipboard.SetDataObject(publicLink + Environment.NewLine); });
        _eventAggregator.PublishOnUIThread(new ToastEvent
        {
          MessageId = "FILE600",
          ToastEventType = ToastEventType.Information,
          Data1 = Resources.FILE601
        });
      }
    }

    public async void CreatePublicLink(CreatePublicLinkDto publicLinkDto, CreatePublicLinkMessage message)
    {
      // A null reply is mapped to Disconnected, so the status from this method is only ever Ok or
      // Disconnected.
      var linkResult = await _clientGatewayApiClient.CreatePublicLink(publicLinkDto, message.UserDomain.Domain.Url);
      var result = new PublicLinkCreationResult
      {
        FileName = message.VirtualFile.PublicName,
        FullLink = linkResult?.FullLink,
        Status = linkResult != null ? PublicLinkCreationStatus.Ok : PublicLinkCreationStatus.Disconnected
      };

      ProcessLinkCreationResult(message.Email, result);
    }

    public async Task<CompanyDto> GetCompanySettings(UserDomain userDomain, string userId, string companyId)
    {
      // Returns null when the gateway returns null or when no company has the given id.
      var companies = await _userGatewayApiClient.GetCompanySettings(userDomain.Domain.Url, userId);
      return companies?.FirstOrDefault(c => c.Id == companyId);
    }
  }
}
