/*
 * Keeps the UI's list of share items, plus a synthetic free-space item, in step with the shares
 * held by _garleVo. _garleVo calls back through UpdateShareStatusList when a share is added or
 * removed; the callback runs on the UI thread, edits the list, rebuilds the free-space item and
 * publishes SharesChangedMessage. Sizes are file lengths summed from each share's index and shown
 * in gigabytes, and IsLocal picks whether displayed sizes and totals follow downloaded data or
 * server data. Other messages refresh sizes or company-name state and republish with
 * OnlyInfoChanged set, and views read the results through GetShares and GetChartShares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Models;
using Common;
using Localization.Cultures;
using OblaRo;
using Serilog;

namespace BRIVABEX.ClientPC.UIL
{
  public class ShareListItemManager : IHandle<UserInfo>, IHandle<RequestShareInfoMessage>
  {
    /// <summary>
    /// Bytes per gigabyte (1024^3), so files summing 1,610,612,736 bytes read as 1.5.
    /// </summary>
    private const double GigabyteFromByteFactor = 1024.0 * 1024.0 * 1024.0;
    private readonly ClientPcConfigurationManager _configManager;
    private readonly IEventAggregator _eventAggregator;
    private readonly IGarleVoEx _garleVo;
    private readonly ShareColorManager _shareColorManager;
    private readonly List<ShareListItem> _shareListItems;
    /// <summary>
    /// Rebuilt as a new object by CreateFreeSpaceShare rather than updated in place, so items
    /// returned earlier keep their old values.
    /// </summary>
    private ShareListItem _freeSpaceShare;
    private bool _isLocal;
    /// <summary>
    /// Decides whether share items carry a company name or an empty string.
    /// </summary>
    private bool _userInMultipleCompanies;

    public ShareListItemManager(IEventAggregator eventAggregator,
                                IGarleVoEx garleVo,
                                ClientPcConfigurationManager configurationManager,
                                ShareColorManager colorManager)
    {
      _eventAggregator = eventAggregator;
      _eventAggregator.Subscribe(this);
      _garleVo = garleVo;
      _configManager = configurationManager;
      _shareColorManager = colorManager;

      _shareListItems = new List<ShareListItem>();
      // Add and remove notifications from _garleVo arrive through this callback.
      _garleVo.UpdateShareStatusList = UpdateShareStatusList;

      // With the list still empty, the free space is 100000 on the server side and 0 locally.
      CreateFreeSpaceShare(); //Free space share
    }

    public bool IsLocal
    {
      get { return _isLocal; }
      set
      {
        _isLocal = value;
        // The free-space item's name and displayed size depend on IsLocal; existing share items
        // keep the SizeInGygaBytes picked when they were added or last passed through
        // UpdateShareSizes.
        CreateFreeSpaceShare();

        Log.Verbose("Publishing SharesChangedMessage because IsLocal changed");
        _eventAggregator.PublishOnUIThread(new SharesChangedMessage());
      }
    }

    public double UsedSpaceInGb => CalculateUsedSpace(IsLocal);

    public double TotalSpaceInGb => CalculateTotalSpace(IsLocal);

    public void Handle(RequestShareInfoMessage message)
    {
      UpdateShareSizes();

      Log.Verbose("Publishing SharesChangedMessage because requested");
      _eventAggregator.PublishOnUIThread(new SharesChangedMessage { OnlyInfoChanged = true });
    }

    /// <summary>
    /// Existing items are not renamed here, but GetShares refills company names whenever any item
    /// has an empty one.
    /// </summary>
    public void Handle(UserInfo message)
    {
      _userInMultipleCompanies = message.UserInMultipleCompanies;

      Log.Verbose("Publishing SharesChangedMessage because user info changed");
      _eventAggregator.PublishOnUIThread(new SharesChangedMessage { OnlyInfoChanged = true });
    }

    private void UpdateShareSizes()
    {
      foreach (ManagedShare share in _garleVo.Shares)
      {
        double serverSize = GetServerSize(share);
        double localSize = GetLocalSize(share);
        // Only shares already in the list are updated; a ManagedShare with no matching item is
        // skipped, and the free-space item is not rebuilt.
        double size = IsLocal ? localSize : serverSize;

        ShareListItem shareListItem = _shareListItems.FirstOrDefault(s => s.Id == share.ShareId);
        if (shareListItem == null)
          continue;

        shareListItem.ServerSizeInGygaBytes = serverSize;
        shareListItem.LocalSizeInGygaBytes = localSize;
        shareListItem.SizeInGygaBytes = size;
      }
    }

    public void Reset()
    {
      // Followed by a full SharesChangedMessage, since list membership changed.
      _shareListItems.Clear();

      CreateFreeSpaceShare();

      Log.Verbose("Publishing SharesChangedMessage because resetting");
      _eventAggregator.PublishOnUIThread(new SharesChangedMessage());
    }

    private void UpdateShareStatusList(ManagedShare share, bool add)
    {
      // Queued asynchronously, so _garleVo's call returns before the list is edited; every list
      // change from this path happens on the UI thread.
      Execute.OnUIThreadAsync(() =>
      {
        AddOrRemoveShare(share, add);

        Log.Verbose("Publishing SharesChangedMessage because adding/removing share");
        _eventAggregator.PublishOnUIThread(new SharesChangedMessage());
      });
    }

    private double GetLocalSize(ManagedShare managedShare)
    {
      double localSize;
      try
      {
        // Example: three 1 GiB files with two marked Local give 2.0 here and 3.0 from
        // GetServerSize.
        localSize = (managedShare.VFileIdIndex.Where(f => f.Value.Local)
                                                .Sum(f => f.Value.EndOfFile) / GigabyteFromByteFactor);
      }
      catch (Exception)
      {
        // Any exception while enumerating the index, such as a concurrent change, counts the share
        // as 0 until the next size refresh.
        localSize = 0.0;
      }

      return localSize;
    }

    private double GetServerSize(ManagedShare managedShare)
    {
      double serverSize;
      try
      {
        serverSize = (managedShare.VFileIdIndex.Sum(f => f.Value.EndOfFile) / GigabyteFromByteFactor);
      }
      catch (Exception)
      {
        serverSize = 0.0;
      }

      return serverSize;
    }

    private double CalculateUsedSpace(bool local)
    {
      // Sums the stored per-item sizes rather than recomputing them from _garleVo, rounded to two
      // decimals.
      double used = _shareListItems.Sum(s => local ? s.LocalSizeInGygaBytes : s.ServerSizeInGygaBytes);

      return Math.Round(used, 2);
    }

    /// <summary>
    /// In local mode the total is the sum of server sizes, so total minus local usage is what is
    /// not yet downloaded; in server mode it is the fixed company limit.
    /// </summary>
    private double CalculateTotalSpace(bool local)
    {
      // hard coded 100 TB limit
      double total = local ? _shareListItems.Sum(s => s.ServerSizeInGygaBytes) : GetCompanyLimit();

      return Math.Round(total, 2);
    }

    private static int GetCompanyLimit()
    {
      return 100000;
    }

    private void CreateFreeSpaceShare()
    {
      // Example: shares totalling 12 GB on the server with 3 GB downloaded give 99988 free on the
      // server side and 9 locally, and totalSpace takes whichever IsLocal selects.
      double totalSpaceOnServer = Math.Round(CalculateTotalSpace(false) - CalculateUsedSpace(false), 2);
      double totalSpaceLocally = Math.Round(CalculateTotalSpace(true) - CalculateUsedSpace(true), 2);
      double totalSpace = Math.Round(CalculateTotalSpace(IsLocal) - CalculateUsedSpace(IsLocal), 2);

      _freeSpaceShare = new ShareListItem
      {
        IconColorCode = "#4DFFFFFF",
        Name = GetFreeSpaceShareName(),
        ServerSizeInGygaBytes = totalSpaceOnServer,
        LocalSizeInGygaBytes = totalSpaceLocally,
        SizeInGygaBytes = totalSpace
      };
    }

    private string GetFreeSpaceShareName()
    {
      var notDownloadedText = Resources.l_NotDownloaded;
      var availableText = Resources.l_Available;
      var name = IsLocal ? notDownloadedText : availableText;

      return name;
    }

    public List<ShareListItem> GetShares(bool includeFreeSpaceShare)
    {
      var shares = new List<ShareListItem>();

      try
      {
        // When the user is in a single company, GetShareCompanyName returns empty strings, so this
        // check stays true and the refill runs on every call.
        if (_shareListItems.Any(s => string.IsNullOrEmpty(s.CompanyName)))
          _shareListItems.ForEach(s => s.CompanyName = GetShareCompanyName(s.Id));

        shares.AddRange(_shareListItems);
        if (includeFreeSpaceShare)
          shares.Add(_freeSpaceShare);
      }
      catch (InvalidOperationException)
      {
        // do nothing we are handling the new shares at the moment
      }

      // The free-space item is sorted by name along with the shares, so it need not come last.
      var orderedShares = shares.OrderBy(s => s.Name)
                                .ToList();

      return orderedShares;
    }

    private string GetShareCompanyName(string shareId)
    {
      var companyName = _garleVo.Shares.FirstOrDefault(s => s.ShareId == shareId)?.CompanyName;

      // A share no longer held by _garleVo yields null here when the user is in multiple
      // companies.
      return _userInMultipleCompanies ? companyName : string.Empty;
    }

    public List<ShareListItem> GetChartShares()
    {
      double used = CalculateUsedSpace(true);
      double usedOnDisk = CalculateUsedSpace(false);
      double total = CalculateTotalSpace(IsLocal);
      // Example in local mode: 3 GB downloaded of 12 GB on the server gives 25, which picks the
      // used-slice colour.
      double usedPercentage = IsLocal
                                ? used / total * 100
                                : usedOnDisk / total * 100;

      var usedShare = new ShareListItem
      {
        Name = IsLocal ? Resources.Downloaded : Resources.l_Used,
        LocalSizeInGygaBytes = used,
        ServerSizeInGygaBytes = usedOnDisk,
        SizeInGygaBytes = IsLocal ? used : usedOnDisk,
        IconColorCode = _shareColorManager.GetPercentageColorCode((int)usedPercentage)
      };

      // Rebuilt after computing the used slice so both chart items reflect the same sizes.
      CreateFreeSpaceShare();

      return new List<ShareListItem> { usedShare, _freeSpaceShare };
    }

    private void AddOrRemoveShare(ManagedShare share, bool add)
    {
      if (add)
        AddManagedShare(share);
      else
        RemoveManagedShare(share);

      // Runs after the list edit so free space reflects the new membership.
      CreateFreeSpaceShare();

      RequestUserInfo();
    }

    private void RemoveManagedShare(ManagedShare share)
    {
      // Only the first item with this ShareId is removed; an unknown share leaves the list
      // unchanged.
      ShareListItem shareListItem = _shareListItems.FirstOrDefault(s => s.Id == share.ShareId);
      if (shareListItem != null)
        _shareListItems.Remove(shareListItem);
    }

    private void AddManagedShare(ManagedShare share)
    {
      double serverSize = GetServerSize(share);
      double localSize = GetLocalSize(share);
      double size = IsLocal ? localSize : serverSize;

      // No duplicate check: adding the same ShareId twice gives two items and doubles its share of
      // the used space.
      _shareListItems.Add(new ShareListItem
      {
        Id = share.ShareId,
        IconColorCode = "#FA6F14",
        Name = share.AliasDisplay,
        NameOnServer = share.ShareName,
        ServerSizeInGygaBytes = serverSize,
        LocalSizeInGygaBytes = localSize,
        SizeInGygaBytes = size,
        CompanyName = _userInMultipleCompanies ? share.CompanyName : string.Empty
      });
    }

    private void RequestUserInfo()
    {
      Log.Verbose("Requesting user info from ShareListItemManager");
      _eventAggregator.PublishOnUIThread(new RequestUserProfileMessage());
    }

    public void Explore(ShareListItem share)
    {
      ManagedShare sharePath = _garleVo.Shares.FirstOrDefault(s => s.ShareId == share.Id);
      string shareLocation = sharePath?.Fileshare.PublicName;

      // Quoted so a public name containing spaces reaches explorer.exe as one argument; if the
      // share is not found, the name part is empty and only the drive root is opened.
      string driveLocation = "\"" + _configManager.Configuration.DriveLetter + "\\" + shareLocation + "\"";

      Process.Start("explorer.exe", driveLocation);
    }

    public void RenameShare(ShareListItem shareListItem)
    {
      ManagedShare managedShare = _garleVo.Shares.FirstOrDefault(s => s.ShareId == shareListItem.Id);
      if (managedShare != null)
      {
        // The item's edited Name becomes the alias, and the resulting AliasDisplay is pushed to
        // the drive as the public name; no SharesChangedMessage is published here.
        managedShare.AliasName = shareListItem.Name;
        managedShare.Fileshare.PublicName = managedShare.AliasDisplay;
        _garleVo.NotifyDrive(managedShare.Fileshare);
      }
    }

    public void SetShareDownloading(string shareId, bool downloading)
    {
      var share = _shareListItems.FirstOrDefault(s => s.Id == shareId);
      if (share != null)
        share.Downloading = downloading;

      // Published even when no item matches shareId.
      _eventAggregator.PublishOnUIThread(new SharesChangedMessage { OnlyInfoChanged = true });
    }

    public void SetShareUploading(string shareId, bool uploading)
    {
      var share = _shareListItems.FirstOrDefault(s => s.Id == shareId);
      if (share != null)
        share.Uploading = uploading;

      _eventAggregator.PublishOnUIThread(new SharesChangedMessage { OnlyInfoChanged = true });
    }
  }
}
