/*
 * Maintains the bindable list of share items shown in the UI, mirroring the shares reported by
 * _garleVo, and computes the used and free space figures for a two-slice chart. _garleVo calls
 * UpdateShareStatusList to add or remove shares, and that work is done on the UI thread. Sizes are
 * recomputed from each share's file index on RequestShareInfoMessage or when a share stops
 * syncing, after which ChartSharesChangedMessage is published. IsLocal switches the displayed
 * figures between local and server sizes. The class also renames shares with numbered suffixes to
 * avoid duplicate names and opens a share's folder in Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.UIL;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using Localization.Cultures;
using OblaRo;
using Serilog;

namespace BRIVABEX.ClientPC.Managers
{
  public class ShareListItemManager : IHandle<UserInfo>, IHandle<RequestShareInfoMessage>
  {
    /// <summary>
    /// 1024^3 as a double, so byte totals divide into fractional gigabytes. For example,
    /// 536,870,912 bytes gives 0.5.
    /// </summary>
    private const double GigabyteFromByteFactor = 1024 * 1024 * 1024.0;
    /// <summary>
    /// Used to truncate, not round, to five decimal places: 1.234567 becomes 1.23456.
    /// </summary>
    private const int DecimalPlaceTruncateValue = 100000;
    private readonly ClientPcConfigurationManager _configManager;
    private readonly IEventAggregator _eventAggregator;
    private readonly IGarleVoEx _garleVo;
    private readonly ShareColorManager _shareColorManager;
    private readonly SkinningLabels _skinningLabels;
    /// <summary>
    /// The free-space chart slice. It is not part of Shares and is rebuilt whenever IsLocal
    /// changes, on Reset, and in GetChartShares.
    /// </summary>
    private ShareListItem _freeSpaceShare;
    private bool _isLocal;
    private bool _userInMultipleCompanies;

    public ShareListItemManager(IEventAggregator eventAggregator, IGarleVoEx garleVo,
      ClientPcConfigurationManager configurationManager, ShareColorManager colorManager, SkinningLabels skinningLabels)
    {
      _eventAggregator = eventAggregator;
      // Subscribing here routes UserInfo and RequestShareInfoMessage to the Handle methods below.
      _eventAggregator.Subscribe(this);
      _garleVo = garleVo;
      _configManager = configurationManager;
      _shareColorManager = colorManager;
      _skinningLabels = skinningLabels;
      Shares = new BindableCollection<ShareListItem>();
      // Gives _garleVo a callback for share additions and removals. The callback marshals onto the
      // UI thread because Shares is a bound collection.
      _garleVo.UpdateShareStatusList = UpdateShareStatusList;
      // Shares is still empty at this point, so the server free space starts at the full company
      // limit and the local free space starts at zero.
      CreateFreeSpaceShare();
    }

    public bool IsLocal
    {
      get => _isLocal;
      // Only the free-space slice is rebuilt here. Existing items keep their stored
      // SizeInGygaBytes until their next size update.
      set
      {
        _isLocal = value;
        CreateFreeSpaceShare();
      }
    }

    public double UsedSpaceInGb => CalculateUsedSpace(IsLocal);
    public double TotalSpaceInGb => CalculateTotalSpace(IsLocal);

    public BindableCollection<ShareListItem> Shares { get; }

    public void Handle(RequestShareInfoMessage message)
    {
      UpdateShareSizes();
    }

    public void Handle(UserInfo message)
    {
      _userInMultipleCompanies = message.UserInMultipleCompanies;
      // Company names are shown only when the user belongs to several companies. Otherwise each
      // item gets an empty string.
      foreach (var share in Shares) share.CompanyName = GetShareCompanyName(share.Id);
    }

    /// <summary>
    /// A null or empty id refreshes every share known to _garleVo; otherwise only the matching
    /// share is refreshed. Exceptions during the pass are swallowed, so ChartSharesChangedMessage
    /// is still published.
    /// </summary>
    private void UpdateShareSizes(string shareId = null)
    {
      try
      {
        if (string.IsNullOrEmpty(shareId))
        {
          foreach (var share in _garleVo.Shares)
            UpdateShareSize(share);
        }
        else
        {
          var share = _garleVo.Shares.FirstOrDefault(s => s.ShareId == shareId);
          if (share != null)
            UpdateShareSize(share);
        }
      }
      catch { }

      _eventAggregator.PublishOnUIThread(new ChartSharesChangedMessage());
    }

    private void UpdateShareSize(ManagedShare share)
    {
      var serverSize = GetServerSize(share);
      var localSize = GetLocalSize(share);
      var size = IsLocal ? localSize : serverSize;

      var shareItem = Shares.FirstOrDefault(s => s.Id == share.ShareId);
      // Shares reported by _garleVo that have no list item yet are skipped.
      if (shareItem == null) return;
      shareItem.ServerSizeInGygaBytes = serverSize;
      shareItem.LocalSizeInGygaBytes = localSize;
      shareItem.SizeInGygaBytes = size;
    }

    public void Reset()
    {
      Shares.Clear();
      CreateFreeSpaceShare();
    }

    private void UpdateShareStatusList(ManagedShare share, bool add)
    {
      Execute.OnUIThreadAsync(() => { UpdateShareListStatus(share, add); });
    }

    private double GetLocalSize(ManagedShare managedShare)
    {
      double localSize;
      try
      {
        // Counts only entries flagged Local and excludes desktop.ini. Any exception while
        // enumerating yields 0 instead of propagating.
        localSize = managedShare.VFileIdIndex.Where(f => f.Value.PublicName != "desktop.ini" && f.Value.Local)
                      .Sum(f => f.Value.EndOfFile) / GigabyteFromByteFactor;
      }
      catch { localSize = 0; }

      return localSize;
    }

    private double GetServerSize(ManagedShare managedShare)
    {
      double serverSize;
      try
      {
        serverSize = managedShare.VFileIdIndex.Where(f => f.Value.PublicName != "desktop.ini")
                        .Sum(f => f.Value.EndOfFile) / GigabyteFromByteFactor;
      }
      catch { serverSize = 0; }

      return serverSize;
    }

    private double CalculateUsedSpace(bool local)
    {
      // Sums the sizes stored on the items, so the result reflects the last size update rather
      // than a fresh scan.
      var totalUsed = Shares.Sum(s => local ? s.LocalSizeInGygaBytes : s.ServerSizeInGygaBytes);

      double used;
      try
      {
        used = Math.Truncate(DecimalPlaceTruncateValue * totalUsed) / DecimalPlaceTruncateValue;
      }
      catch
      {
        used = totalUsed;
      }

      return used;
    }

    private double CalculateTotalSpace(bool local)
    {
      // In local mode the total is the server size of all shares, so free space means not yet
      // local. In server mode the total is the fixed company limit.
      var limit = local ? Shares.Sum(s => s.ServerSizeInGygaBytes) : GetCompanyLimit();
      double total;
      try
      {
        total = Math.Truncate(DecimalPlaceTruncateValue * limit) / DecimalPlaceTruncateValue;
      }
      catch
      {
        total = limit;
      }

      return total;
    }

    private static int GetCompanyLimit() => 200_000;

    private void CreateFreeSpaceShare()
    {
      // Free space is total minus used. The per-mode fields are rounded to two places, while
      // SizeInGygaBytes for the active mode is left unrounded. For example, server mode with 12.5
      // GB used gives 199987.5.
      var serverSize = Math.Round(CalculateTotalSpace(false) - CalculateUsedSpace(false), 2);
      var localSize = Math.Round(CalculateTotalSpace(true) - CalculateUsedSpace(true), 2);
      var size = CalculateTotalSpace(IsLocal) - CalculateUsedSpace(IsLocal);
      _freeSpaceShare = new ShareListItem
      {
        IconColorCode = "#4DFFFFFF",
        Name = GetFreeSpaceShareName(),
        ServerSizeInGygaBytes = serverSize,
        LocalSizeInGygaBytes = localSize,
        SizeInGygaBytes = size
      };
    }

    private string GetFreeSpaceShareName()
    {
      var localName = Resources.l_NotDownloaded;
      var serverName = Resources.l_Available;
      var shareName = IsLocal ? localName : serverName;
      return shareName;
    }

    private string GetShareCompanyName(string shareId)
    {
      var share = _garleVo.Shares.FirstOrDefault(s => s.ShareId == shareId);
      var companyName = share?.CompanyName;
      return _userInMultipleCompanies ? companyName : string.Empty;
    }

    public List<ShareListItem> GetChartShares()
    {
      var localUsedSpace = CalculateUsedSpace(true);
      var serverUsedSpace = CalculateUsedSpace(false);
      var totalSpace = CalculateTotalSpace(IsLocal);
      // The used slice's colour comes from the percentage cast to int. For example, 50 GB used of
      // 200000 is 0.025 percent, which becomes 0.
      var percentage = IsLocal ? localUsedSpace / totalSpace * 100 : serverUsedSpace / totalSpace * 100;
      var usedSpace = new ShareListItem
      {
        Name = IsLocal ? Resources.Downloaded : Resources.l_Used,
        LocalSizeInGygaBytes = localUsedSpace,
        ServerSizeInGygaBytes = serverUsedSpace,
        SizeInGygaBytes = IsLocal ? localUsedSpace : serverUsedSpace,
        IconColorCode = _shareColorManager.GetPercentageColorCode((int) percentage)
      };
      // The free slice is rebuilt after the used figures are read, so both slices come from the
      // same item sizes.
      CreateFreeSpaceShare();
      return new List<ShareListItem> {usedSpace, _freeSpaceShare};
    }

    private void UpdateShareListStatus(ManagedShare share, bool add)
    {
      // A null share triggers a user profile request, a chart refresh and hiding of the loading
      // indicator instead of a list change.
      if (share == null)
      {
        RequestUserInfo();
        _eventAggregator.PublishOnUIThread(new ChartSharesChangedMessage());
        _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));
      }
      else if (add)
        AddManagedShare(share);
      else
        RemoveManagedShare(share);
    }

    private void RemoveManagedShare(ManagedShare share)
    {
      var existingShareItem = Shares.FirstOrDefault(s => s.Id == share.ShareId);
      if (existingShareItem != null)
      {
        // Unsubscribing the removed item stops the aggregator from delivering further messages to
        // it.
        _eventAggregator.Unsubscribe(existingShareItem);
        Shares.Remove(existingShareItem);
      }
    }

    private void AddManagedShare(ManagedShare share)
    {
      var serverSize = GetServerSize(share);
      var localSize = GetLocalSize(share);
      var size = IsLocal ? localSize : serverSize;
      var shareItem = new ShareListItem
      {
        Id = share.ShareId,
        IconColorCode = _skinningLabels.Color,
        Name = share.AliasDisplay,
        NameOnServer = share.ShareName,
        ServerSizeInGygaBytes = serverSize,
        LocalSizeInGygaBytes = localSize,
        SizeInGygaBytes = size,
        CompanyName = _userInMultipleCompanies ? share.CompanyName : string.Empty
      };
      // Each item is subscribed so it can handle messages itself. A Syncing state message is then
      // published for the new share.
      _eventAggregator.Subscribe(shareItem);
      Shares.Add(shareItem);
      _eventAggregator.PublishOnUIThread(new SetShareStateMessage(share.ShareId, true, ShareState.Syncing));
    }

    private void RequestUserInfo()
    {
      Log.Verbose("Requesting user info from ShareListItemManager");
      _eventAggregator.PublishOnUIThread(new RequestUserProfileMessage());
    }

    public void Explore(ShareListItem share)
    {
      var managedShare = _garleVo.Shares.FirstOrDefault(s => s.ShareId == share.Id);
      var folderName = managedShare?.Fileshare.PublicName;

      // The path is wrapped in quotes so a folder name with spaces reaches explorer.exe as one
      // argument. If the share is not found, folderName is null and the path ends at the drive
      // letter and backslash.
      var startInfo = $"\"{_configManager.Configuration.DriveLetter}\\{folderName}\"";
      Process.Start("explorer.exe", startInfo);
    }

    public void RenameShare(ShareListItem newShareItemInfo)
    {
      var share = _garleVo.Shares.FirstOrDefault(s => s.ShareId == newShareItemInfo.Id);
      if (share == null) return;
      // Nothing happens when the share is unknown or when the requested name equals its current
      // alias.
      if (share.AliasName == newShareItemInfo.Name) return;

      var newName = CalculateProperShareName(newShareItemInfo);
      var shareItem = Shares.FirstOrDefault(s => s.Id == newShareItemInfo.Id);
      // The item may receive a suffixed name such as Docs (1), and that same name is passed to
      // _garleVo.
      if (shareItem != null && newName != shareItem.Name)
        shareItem.Name = newName;

      _garleVo.RenameShare(share, newName);
    }

    private string CalculateProperShareName(ShareListItem newShareItemInfo)
    {
      // Matches a trailing parenthesised number. \d* also accepts an empty pair ().
      var pattern = @"\(\d*\)$";
      // Conflicts are other shares with the same name, or that name followed by " (n)";
      // the share being renamed is excluded.
      var shareList = Shares.Where(s =>
        s.Id != newShareItemInfo.Id && (s.Name == newShareItemInfo.Name ||
                                        Regex.IsMatch(s.Name, "^" + Regex.Escape(newShareItemInfo.Name) + " " + pattern))).ToArray();
      if (shareList.Length == 0) return newShareItemInfo.Name;

      // Names without a suffix count as 0. With Docs and Docs (2) present, renaming another share
      // to Docs gives a max of 2 and the result Docs (3). With only Docs present the max is 0 and
      // the result is Docs (1).
      var maxIndex = shareList.Select(c =>
      {
        var counterStr = Regex.Match(c.Name, pattern).Value.Trim('(', ')');
        return int.TryParse(counterStr, out var counter) ? counter : 0;
      }).Max();
      return maxIndex > 0 ? $"{newShareItemInfo.Name} ({maxIndex + 1})" : $"{newShareItemInfo.Name} (1)";
    }

    public void SetShareState(string shareId, bool value, ShareState state)
    {
      var share = Shares.FirstOrDefault(s => s.Id == shareId);
      if (share != null)
      {
        switch (state)
        {
          case ShareState.Downloading:
            share.Downloading = value;
            break;
          case ShareState.Uploading:
            share.Uploading = value;
            break;
          case ShareState.Editing:
            share.Editing = value;
            break;
          case ShareState.Syncing:
            share.Syncing = value;
            // Only the end of a sync refreshes this share's sizes, and that refresh also publishes
            // ChartSharesChangedMessage.
            if (!value) UpdateShareSizes(shareId);
            break;
        }
      }
    }
  }
}
