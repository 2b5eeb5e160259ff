using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Text.Json;
using System.Diagnostics;
using System.Windows.Threading;
using System.Security.Principal;
using System.Speech.Synthesis;
using alreTia.Audio;
using alreTia.Config;
using alreTia.Logging;
using alreTia.Network;
using alreTia.WebRtc;
using alreTia.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using ManagedBass;
using Microsoft.Win32;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;

namespace alreTia
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "11.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnWindowSizeChanged);
            break;
            case 2:
            this.RootMainGrid = ((System.Windows.Controls.Grid)(target));
            break;
            case 3:
            this.RowPlayoutDecks = ((System.Windows.Controls.RowDefinition)(target));
            break;
            case 4:
            ((System.Windows.Controls.Border)(target)).MouseRightButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnTitleBarMouseRightButtonUp);
            break;
            case 5:
            this.BtnTitleMinimize = ((System.Windows.Controls.Button)(target));
            this.BtnTitleMinimize.Click += new System.Windows.RoutedEventHandler(this.OnTitleMinimizeClick);
            break;
            case 6:
            this.BtnTitleMaximizeRestore = ((System.Windows.Controls.Button)(target));
            this.BtnTitleMaximizeRestore.Click += new System.Windows.RoutedEventHandler(this.OnTitleMaximizeRestoreClick);
            break;
            case 7:
            this.PathMaximizeRestore = ((System.Windows.Shapes.Path)(target));
            break;
            case 8:
            this.BtnTitleClose = ((System.Windows.Controls.Button)(target));
            this.BtnTitleClose.Click += new System.Windows.RoutedEventHandler(this.OnTitleCloseClick);
            break;
            case 9:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnClearPlaylistClick);
            break;
            case 10:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLoadPlaylistClick);
            break;
            case 11:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
            case 12:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSavePlaylistClick);
            break;
            case 13:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExitClick);
            break;
            case 14:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAudioFilesClick);
            break;
            case 15:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddInternetStreamClick);
            break;
            case 16:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenInterconnectTabClick);
            break;
            case 17:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddRandomFileFromFolderClick);
            break;
            case 18:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddTimeClick);
            break;
            case 19:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
            case 20:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
            case 21:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddStopCommandClick);
            break;
            case 22:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddSilencePauseClick);
            break;
            case 23:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnShufflePlaylistClick);
            break;
            case 24:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenDspProcessorClick);
            break;
            case 25:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAutoDjConfigClick);
            break;
            case 26:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenInterconnectTabClick);
            break;
            case 27:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenSeparationRulesClick);
            break;
            case 28:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenSongManagerClick);
            break;
            case 29:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenDuplicateFinderClick);
            break;
            case 30:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAudioNormalizerClick);
            break;
            case 31:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenMiniShazamClick);
            break;
            case 32:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenBatchMiniShazamClick);
            break;
            case 33:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnScanFolderClick);
            break;
            case 34:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnBatchAutoCueClick);
            break;
            case 35:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnForceTitanSyncClick);
            break;
            case 36:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficClick);
            break;
            case 37:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficPlanClick);
            break;
            case 38:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenMusicalClockClick);
            break;
            case 39:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAutoDjConfigClick);
            break;
            case 40:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
            case 41:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficAuditClick);
            break;
            case 42:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenMusicAuditReportClick);
            break;
            case 43:
            this.MenuExtraAutoDj = ((System.Windows.Controls.MenuItem)(target));
            this.MenuExtraAutoDj.Click += new System.Windows.RoutedEventHandler(this.OnMenuToggleAutoDjClick);
            break;
            case 44:
            this.BdMenuStatusAutoDj = ((System.Windows.Controls.Border)(target));
            break;
            case 45:
            this.TxtMenuStatusAutoDj = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 46:
            this.MenuExtraAutoMix = ((System.Windows.Controls.MenuItem)(target));
            this.MenuExtraAutoMix.Click += new System.Windows.RoutedEventHandler(this.OnMenuToggleAutoMixClick);
            break;
            case 47:
            this.BdMenuStatusAutoMix = ((System.Windows.Controls.Border)(target));
            break;
            case 48:
            this.TxtMenuStatusAutoMix = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 49:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAutoDjConfigClick);
            break;
            case 50:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAuxiliaryPlayerClick);
            break;
            case 51:
            this.MenuThemeDark = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeDark.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeDark);
            break;
            case 52:
            this.MenuThemeSlate = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeSlate.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeSlate);
            break;
            case 53:
            this.MenuThemeCharcoal = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeCharcoal.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeCharcoal);
            break;
            case 54:
            this.MenuThemeLight = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeLight.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeLight);
            break;
            case 55:
            this.MenuThemeClassic = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeClassic.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeClassic);
            break;
            case 56:
            this.MenuLanguageRoot = ((System.Windows.Controls.MenuItem)(target));
            break;
            case 57:
            this.MenuLangEs = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangEs.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageEs);
            break;
            case 58:
            this.MenuLangEn = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangEn.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageEn);
            break;
            case 59:
            this.MenuLangPt = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangPt.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguagePt);
            break;
            case 60:
            this.MenuLangFr = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangFr.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageFr);
            break;
            case 61:
            this.MenuLangIt = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangIt.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageIt);
            break;
            case 62:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenLanguagesFolderClick);
            break;
            case 63:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnReloadLanguagesClick);
            break;
            case 64:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenSettingsClick);
            break;
            case 65:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnToggleClockFormatClick);
            break;
            case 66:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenZaraMigrationClick);
            break;
            case 67:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenManualClick);
            break;
            case 68:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnVisitTelmetroClick);
            break;
            case 69:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnCheckUpdatesClick);
            break;
            case 70:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAboutClick);
            break;
            case 71:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenPlanRadioStreamingClick);
            break;
            case 72:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenPlanHostingWebClick);
            break;
            case 73:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenPlanTelmetroClick);
            break;
            case 74:
            this.BannerRemoteCommandAlert = ((System.Windows.Controls.Border)(target));
            break;
            case 75:
            this.TxtRemoteCommandAlertMessage = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 76:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDismissRemoteCommandAlertClick);
            break;
            case 77:
            this.BannerLinkRequestNotification = ((System.Windows.Controls.Border)(target));
            break;
            case 78:
            this.TxtLinkRequestMessage = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 79:
            this.BtnBannerApproveLink = ((System.Windows.Controls.Button)(target));
            this.BtnBannerApproveLink.Click += new System.Windows.RoutedEventHandler(this.OnBannerApproveLinkClick);
            break;
            case 80:
            this.BtnBannerRejectLink = ((System.Windows.Controls.Button)(target));
            this.BtnBannerRejectLink.Click += new System.Windows.RoutedEventHandler(this.OnBannerRejectLinkClick);
            break;
            case 81:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnBannerDismissLinkClick);
            break;
            case 82:
            ((System.Windows.Controls.Border)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLogoImageClick);
            break;
            case 83:
            this.ImgStationLogo = ((System.Windows.Controls.Image)(target));
            break;
            case 84:
            this.TxtStationName = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 85:
            this.BadgeFrequency = ((System.Windows.Controls.Border)(target));
            break;
            case 86:
            this.TxtFrequency = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 87:
            this.TxtStationSlogan = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 88:
            this.BadgeLicense = ((System.Windows.Controls.Border)(target));
            this.BadgeLicense.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLicenseBadgeClick);
            break;
            case 89:
            this.DotLicense = ((System.Windows.Shapes.Ellipse)(target));
            break;
            case 90:
            this.TxtLicenseBadge = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 91:
            ((System.Windows.Controls.Border)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnClockMouseDown);
            break;
            case 92:
            this.TxtClock = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 93:
            this.BtnSpeakTime = ((System.Windows.Controls.Button)(target));
            this.BtnSpeakTime.Click += new System.Windows.RoutedEventHandler(this.OnSpeakTimeClick);
            break;
            case 94:
            this.BtnCommercialTraffic = ((System.Windows.Controls.Button)(target));
            this.BtnCommercialTraffic.Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficClick);
            break;
            case 95:
            this.ColPreviousTracks = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 96:
            this.ColNextTrack = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 97:
            this.BorderHistoryDeck = ((System.Windows.Controls.Border)(target));
            break;
            case 98:
            this.RowHistoryList = ((System.Windows.Controls.RowDefinition)(target));
            break;
            case 99:
            this.BorderHistoryTopTrack = ((System.Windows.Controls.Border)(target));
            break;
            case 100:
            this.ImgLastHistoryCover = ((System.Windows.Controls.Image)(target));
            break;
            case 101:
            this.TxtLastHistoryTime = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 102:
            this.TxtLastHistoryTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 103:
            this.TxtLastHistoryArtist = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 104:
            this.ListHistory = ((System.Windows.Controls.ListView)(target));
            break;
            case 105:
            this.BorderOnAirDeck = ((System.Windows.Controls.Border)(target));
            break;
            case 106:
            this.RowCompactHeader = ((System.Windows.Controls.RowDefinition)(target));
            break;
            case 107:
            this.ContainerCompactHeader = ((System.Windows.Controls.Grid)(target));
            break;
            case 108:
            this.GridBodyOnAir = ((System.Windows.Controls.Grid)(target));
            break;
            case 109:
            this.BorderOnAirCover = ((System.Windows.Controls.Border)(target));
            break;
            case 110:
            this.ImgOnAirCover = ((System.Windows.Controls.Image)(target));
            break;
            case 111:
            this.GridControlsOnAir = ((System.Windows.Controls.Grid)(target));
            break;
            case 112:
            this.GridOnAirHeader = ((System.Windows.Controls.Grid)(target));
            break;
            case 113:
            this.ColStandardArtistTitle = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 114:
            this.ColOnAirHeaderRight = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 115:
            this.ContainerStandardHeader = ((System.Windows.Controls.Grid)(target));
            break;
            case 116:
            this.PanelArtistTitle = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 117:
            this.MarqueeArtistContainer = ((System.Windows.Controls.Border)(target));
            this.MarqueeArtistContainer.SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnMarqueeContainerSizeChanged);
            break;
            case 118:
            this.CanvasArtist = ((System.Windows.Controls.Canvas)(target));
            break;
            case 119:
            this.TxtOnAirArtist = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 120:
            this.TransOnAirArtist = ((System.Windows.Media.TranslateTransform)(target));
            break;
            case 121:
            this.MarqueeTitleContainer = ((System.Windows.Controls.Border)(target));
            this.MarqueeTitleContainer.SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnMarqueeContainerSizeChanged);
            break;
            case 122:
            this.CanvasTitle = ((System.Windows.Controls.Canvas)(target));
            break;
            case 123:
            this.TxtOnAirTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 124:
            this.TransOnAirTitle = ((System.Windows.Media.TranslateTransform)(target));
            break;
            case 125:
            this.PanelTimeElapsedTotal = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 126:
            this.TxtTimeElapsed = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 127:
            this.TxtTimeTotal = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 128:
            this.TxtTimeRemaining = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 129:
            this.PanelVumeters = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 130:
            this.PbVuLeft = ((System.Windows.Controls.ProgressBar)(target));
            break;
            case 131:
            this.PbVuRight = ((System.Windows.Controls.ProgressBar)(target));
            break;
            case 132:
            this.BadgeOnAir = ((System.Windows.Controls.Border)(target));
            break;
            case 133:
            this.TxtOnAirStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 134:
            this.WaveformContainer = ((System.Windows.Controls.Border)(target));
            break;
            case 135:
            this.OnAirWaveform = ((alreTia.Controls.WaveformVisualControl)(target));
            break;
            case 136:
            this.BtnPlay = ((System.Windows.Controls.Button)(target));
            this.BtnPlay.Click += new System.Windows.RoutedEventHandler(this.OnPlayClick);
            break;
            case 137:
            this.IconPlay = ((System.Windows.Shapes.Path)(target));
            break;
            case 138:
            this.TxtBtnPlay = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 139:
            this.BtnPause = ((System.Windows.Controls.Button)(target));
            this.BtnPause.Click += new System.Windows.RoutedEventHandler(this.OnPauseClick);
            break;
            case 140:
            this.IconPause = ((System.Windows.Shapes.Path)(target));
            break;
            case 141:
            this.TxtBtnPause = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 142:
            this.BtnStop = ((System.Windows.Controls.Button)(target));
            this.BtnStop.Click += new System.Windows.RoutedEventHandler(this.OnStopClick);
            break;
            case 143:
            this.IconStop = ((System.Windows.Shapes.Path)(target));
            break;
            case 144:
            this.TxtBtnStop = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 145:
            this.BtnNext = ((System.Windows.Controls.Button)(target));
            this.BtnNext.Click += new System.Windows.RoutedEventHandler(this.OnNextClick);
            break;
            case 146:
            this.IconNext = ((System.Windows.Shapes.Path)(target));
            break;
            case 147:
            this.TxtBtnNext = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 148:
            this.BtnAutoStop = ((System.Windows.Controls.Button)(target));
            this.BtnAutoStop.Click += new System.Windows.RoutedEventHandler(this.OnPlayoutAutoStopClick);
            break;
            case 149:
            this.IconAutoStop = ((System.Windows.Shapes.Path)(target));
            break;
            case 150:
            this.TxtBtnAutoStop = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 151:
            this.BtnTrackLoop = ((System.Windows.Controls.Button)(target));
            this.BtnTrackLoop.Click += new System.Windows.RoutedEventHandler(this.OnTrackLoopClick);
            break;
            case 152:
            this.IconLoop = ((System.Windows.Shapes.Path)(target));
            break;
            case 153:
            this.TxtBtnLoop = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 154:
            this.BorderLiveDucking = ((System.Windows.Controls.Border)(target));
            break;
            case 155:
            this.BtnManualFade = ((System.Windows.Controls.Button)(target));
            this.BtnManualFade.Click += new System.Windows.RoutedEventHandler(this.OnManualFadeToggleClick);
            break;
            case 156:
            this.SldLiveDucking = ((System.Windows.Controls.Slider)(target));
            this.SldLiveDucking.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OnLiveDuckingSliderChanged);
            break;
            case 157:
            this.TxtLiveDuckingValue = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 158:
            this.BorderNextDeck = ((System.Windows.Controls.Border)(target));
            break;
            case 159:
            this.PanelNextTrackStandard = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 160:
            this.BorderNextCover = ((System.Windows.Controls.Border)(target));
            break;
            case 161:
            this.ImgNextCover = ((System.Windows.Controls.Image)(target));
            break;
            case 162:
            this.TxtNextArtist = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 163:
            this.TxtNextTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 164:
            this.TxtNextDuration = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 165:
            this.BorderNextTrackCompact = ((System.Windows.Controls.Border)(target));
            break;
            case 166:
            this.ImgNextCoverCompact = ((System.Windows.Controls.Image)(target));
            break;
            case 167:
            this.TxtNextArtistCompact = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 168:
            this.TxtNextTitleCompact = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 169:
            this.TxtNextDurationCompact = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 170:
            this.TabBtnMain = ((System.Windows.Controls.RadioButton)(target));
            this.TabBtnMain.Checked += new System.Windows.RoutedEventHandler(this.OnTabChanged);
            break;
            case 171:
            this.TabBtnEffects = ((System.Windows.Controls.RadioButton)(target));
            this.TabBtnEffects.Checked += new System.Windows.RoutedEventHandler(this.OnTabChanged);
            break;
            case 172:
            this.TabBtnInterconnect = ((System.Windows.Controls.RadioButton)(target));
            this.TabBtnInterconnect.Checked += new System.Windows.RoutedEventHandler(this.OnTabChanged);
            break;
            case 173:
            this.BtnOpenDspWindow = ((System.Windows.Controls.Button)(target));
            this.BtnOpenDspWindow.Click += new System.Windows.RoutedEventHandler(this.OnOpenDspProcessorClick);
            break;
            case 174:
            this.TabContentMain = ((System.Windows.Controls.Grid)(target));
            break;
            case 175:
            this.RbCatMusic = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatMusic.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
            case 176:
            this.RbCatSweeper = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatSweeper.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
            case 177:
            this.RbCatJingles = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatJingles.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
            case 178:
            this.RbCatSeparators = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatSeparators.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
            case 179:
            this.RbCatId = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatId.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
            case 180:
            this.RbCatStream = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatStream.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
            case 181:
            this.TxtCategoryFolderLabel = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 182:
            this.TxtCurrentCategoryFolderPath = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 183:
            this.TxtSearchLibrary = ((System.Windows.Controls.TextBox)(target));
            this.TxtSearchLibrary.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnSearchLibraryChanged);
            this.TxtSearchLibrary.GotFocus += new System.Windows.RoutedEventHandler(this.OnSearchLibraryGotFocus);
            this.TxtSearchLibrary.LostFocus += new System.Windows.RoutedEventHandler(this.OnSearchLibraryLostFocus);
            break;
            case 184:
            this.TxtSearchLibraryPlaceholder = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 185:
            this.BtnSelectCategoryFolder = ((System.Windows.Controls.Button)(target));
            this.BtnSelectCategoryFolder.Click += new System.Windows.RoutedEventHandler(this.OnSelectMusicFolderClick);
            break;
            case 186:
            this.TreeMusicFolders = ((System.Windows.Controls.TreeView)(target));
            this.TreeMusicFolders.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.OnFolderTreeSelectionChanged);
            this.TreeMusicFolders.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnTreeMusicFoldersPreviewMouseLeftButtonDown);
            this.TreeMusicFolders.MouseMove += new System.Windows.Input.MouseEventHandler(this.OnTreeMusicFoldersMouseMove);
            break;
            case 188:
            this.DgLibrary = ((System.Windows.Controls.DataGrid)(target));
            break;
            case 189:
            this.BtnDailyScheduleClock = ((System.Windows.Controls.Button)(target));
            this.BtnDailyScheduleClock.Click += new System.Windows.RoutedEventHandler(this.OnDailyScheduleClockClick);
            break;
            case 190:
            this.IconDailyClock = ((System.Windows.Shapes.Path)(target));
            break;
            case 191:
            this.TxtDailyClockTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 192:
            this.TxtActivePlaylistName = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 193:
            this.BorderUpcomingEvent = ((System.Windows.Controls.Border)(target));
            break;
            case 194:
            this.TxtUpcomingIcon = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 195:
            this.TxtUpcomingEventNotice = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 196:
            this.ChkLoopPlaylist = ((System.Windows.Controls.CheckBox)(target));
            this.ChkLoopPlaylist.Checked += new System.Windows.RoutedEventHandler(this.OnLoopPlaylistChanged);
            this.ChkLoopPlaylist.Unchecked += new System.Windows.RoutedEventHandler(this.OnLoopPlaylistChanged);
            break;
            case 197:
            this.ChkDeleteOnPlay = ((System.Windows.Controls.CheckBox)(target));
            this.ChkDeleteOnPlay.Checked += new System.Windows.RoutedEventHandler(this.OnDeleteOnPlayChanged);
            this.ChkDeleteOnPlay.Unchecked += new System.Windows.RoutedEventHandler(this.OnDeleteOnPlayChanged);
            break;
            case 198:
            this.ToggleAutoDj = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            break;
            case 199:
            this.ToggleAutoMix = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            break;
            case 200:
            this.BtnAutoMixSettings = ((System.Windows.Controls.Button)(target));
            break;
            case 201:
            this.DgPlaylist = ((System.Windows.Controls.DataGrid)(target));
            this.DgPlaylist.Drop += new System.Windows.DragEventHandler(this.OnPlaylistDrop);
            this.DgPlaylist.DragOver += new System.Windows.DragEventHandler(this.OnPlaylistDragOver);
            this.DgPlaylist.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.OnPlaylistDoubleClick);
            this.DgPlaylist.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.OnPlaylistPreviewKeyDown);
            break;
            case 202:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistPlayDirectClick);
            break;
            case 203:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistPlayNextClick);
            break;
            case 204:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistMiniShazamClick);
            break;
            case 205:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnEditCuePlaylistClick);
            break;
            case 206:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistPropertiesClick);
            break;
            case 207:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAudioFilesClick);
            break;
            case 208:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddInternetStreamClick);
            break;
            case 209:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddWebRtcLinkClick);
            break;
            case 210:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddRandomFileFromFolderClick);
            break;
            case 211:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddTimeClick);
            break;
            case 212:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
            case 213:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
            case 214:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddStopCommandClick);
            break;
            case 215:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddSilencePauseClick);
            break;
            case 216:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnShufflePlaylistClick);
            break;
            case 217:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveUpClick);
            break;
            case 218:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveDownClick);
            break;
            case 219:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRemoveTrackClick);
            break;
            case 220:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddTimeClick);
            break;
            case 221:
            this.BtnQuickSW = ((System.Windows.Controls.Button)(target));
            this.BtnQuickSW.Click += new System.Windows.RoutedEventHandler(this.OnInsertSweeperClick);
            break;
            case 222:
            this.BtnQuickJingle = ((System.Windows.Controls.Button)(target));
            this.BtnQuickJingle.Click += new System.Windows.RoutedEventHandler(this.OnInsertJingleClick);
            break;
            case 223:
            this.BtnQuickSP = ((System.Windows.Controls.Button)(target));
            this.BtnQuickSP.Click += new System.Windows.RoutedEventHandler(this.OnInsertSeparatorClick);
            break;
            case 224:
            this.BtnQuickID = ((System.Windows.Controls.Button)(target));
            this.BtnQuickID.Click += new System.Windows.RoutedEventHandler(this.OnInsertStationIdClick);
            break;
            case 225:
            this.BtnQuickStream = ((System.Windows.Controls.Button)(target));
            this.BtnQuickStream.Click += new System.Windows.RoutedEventHandler(this.OnAddInternetStreamClick);
            break;
            case 226:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveUpClick);
            break;
            case 227:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveDownClick);
            break;
            case 228:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
            case 229:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRemoveTrackClick);
            break;
            case 230:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLoadPlaylistClick);
            break;
            case 231:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSavePlaylistClick);
            break;
            case 232:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnClearPlaylistClick);
            break;
            case 233:
            this.TabContentEffects = ((System.Windows.Controls.Grid)(target));
            break;
            case 234:
            this.RbCartwallJingles = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallJingles.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
            case 235:
            this.RbCartwallSweepers = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallSweepers.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
            case 236:
            this.RbCartwallEffects = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallEffects.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
            case 237:
            this.RbCartwallBeds = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallBeds.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
            case 238:
            this.RbCartwallHumor = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallHumor.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
            case 239:
            this.CartwallGrid = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            break;
            case 240:
            this.TabContentInterconnect = ((System.Windows.Controls.Grid)(target));
            break;
            case 241:
            this.GridSubTabsInterconnect = ((System.Windows.Controls.Grid)(target));
            break;
            case 242:
            this.ColSubTabChain = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 243:
            this.ColSubTabDuplex = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 244:
            this.SubTabBtnChain = ((System.Windows.Controls.RadioButton)(target));
            this.SubTabBtnChain.Checked += new System.Windows.RoutedEventHandler(this.OnInterconnectSubTabChanged);
            break;
            case 245:
            this.SubTabBtnDuplex = ((System.Windows.Controls.RadioButton)(target));
            this.SubTabBtnDuplex.Checked += new System.Windows.RoutedEventHandler(this.OnInterconnectSubTabChanged);
            break;
            case 246:
            this.TxtWebRtcCircuitCode = ((System.Windows.Controls.TextBox)(target));
            break;
            case 247:
            this.BtnWebRtcConnect = ((System.Windows.Controls.Button)(target));
            this.BtnWebRtcConnect.Click += new System.Windows.RoutedEventHandler(this.OnWebRtcConnectClick);
            break;
            case 248:
            this.TxtTopStationLink = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 249:
            this.BtnCopyStationLink = ((System.Windows.Controls.Button)(target));
            this.BtnCopyStationLink.Click += new System.Windows.RoutedEventHandler(this.OnCopyStationLinkClick);
            break;
            case 250:
            this.BtnRegenStationPin = ((System.Windows.Controls.Button)(target));
            this.BtnRegenStationPin.Click += new System.Windows.RoutedEventHandler(this.OnRegenStationPinClick);
            break;
            case 251:
            this.LeftChainControls = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 252:
            this.GridRoleTabsInterconnect = ((System.Windows.Controls.Grid)(target));
            break;
            case 253:
            this.ColRoleBroadcaster = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 254:
            this.ColRoleSubscriber = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
            case 255:
            this.RbRoleBroadcaster = ((System.Windows.Controls.RadioButton)(target));
            this.RbRoleBroadcaster.Checked += new System.Windows.RoutedEventHandler(this.OnWebRtcRoleChanged);
            break;
            case 256:
            this.RbRoleSubscriber = ((System.Windows.Controls.RadioButton)(target));
            this.RbRoleSubscriber.Checked += new System.Windows.RoutedEventHandler(this.OnWebRtcRoleChanged);
            break;
            case 257:
            this.PanelMatrizControls = ((System.Windows.Controls.Border)(target));
            break;
            case 258:
            this.BtnForceChainNow = ((System.Windows.Controls.Button)(target));
            this.BtnForceChainNow.Click += new System.Windows.RoutedEventHandler(this.OnForceChainNowClick);
            break;
            case 259:
            this.BtnChainAfterTrack = ((System.Windows.Controls.Button)(target));
            this.BtnChainAfterTrack.Click += new System.Windows.RoutedEventHandler(this.OnChainAfterCurrentTrackClick);
            break;
            case 260:
            this.CmbCommercialBreakDuration = ((System.Windows.Controls.ComboBox)(target));
            break;
            case 261:
            this.BtnStartCommercialBreak = ((System.Windows.Controls.Button)(target));
            this.BtnStartCommercialBreak.Click += new System.Windows.RoutedEventHandler(this.OnStartCommercialBreakClick);
            break;
            case 262:
            this.BtnReleaseChain = ((System.Windows.Controls.Button)(target));
            this.BtnReleaseChain.Click += new System.Windows.RoutedEventHandler(this.OnReleaseChainClick);
            break;
            case 263:
            this.PanelRepetidoraControls = ((System.Windows.Controls.Border)(target));
            break;
            case 264:
            this.BtnConnectToMatrix = ((System.Windows.Controls.Button)(target));
            this.BtnConnectToMatrix.Click += new System.Windows.RoutedEventHandler(this.OnConnectToMatrixClick);
            break;
            case 265:
            this.TxtRepeaterChainStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 266:
            this.TxtRepeaterModeInfo = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 267:
            this.TxtRepeaterFailSafeInfo = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 268:
            this.PbWebRtcVuL = ((System.Windows.Controls.ProgressBar)(target));
            break;
            case 269:
            this.PbWebRtcVuR = ((System.Windows.Controls.ProgressBar)(target));
            break;
            case 270:
            this.BtnRepeaterOverride = ((System.Windows.Controls.Button)(target));
            this.BtnRepeaterOverride.Click += new System.Windows.RoutedEventHandler(this.OnRepeaterOverrideClick);
            break;
            case 271:
            this.TxtChainEntryJinglePath = ((System.Windows.Controls.TextBox)(target));
            break;
            case 272:
            this.BtnBrowseEntryJingle = ((System.Windows.Controls.Button)(target));
            this.BtnBrowseEntryJingle.Click += new System.Windows.RoutedEventHandler(this.OnBrowseEntryJingleClick);
            break;
            case 273:
            this.BtnTestEntryJingle = ((System.Windows.Controls.Button)(target));
            this.BtnTestEntryJingle.Click += new System.Windows.RoutedEventHandler(this.OnTestEntryJingleClick);
            break;
            case 274:
            this.BtnClearEntryJingle = ((System.Windows.Controls.Button)(target));
            this.BtnClearEntryJingle.Click += new System.Windows.RoutedEventHandler(this.OnClearEntryJingleClick);
            break;
            case 275:
            this.TxtChainExitJinglePath = ((System.Windows.Controls.TextBox)(target));
            break;
            case 276:
            this.BtnBrowseExitJingle = ((System.Windows.Controls.Button)(target));
            this.BtnBrowseExitJingle.Click += new System.Windows.RoutedEventHandler(this.OnBrowseExitJingleClick);
            break;
            case 277:
            this.BtnTestExitJingle = ((System.Windows.Controls.Button)(target));
            this.BtnTestExitJingle.Click += new System.Windows.RoutedEventHandler(this.OnTestExitJingleClick);
            break;
            case 278:
            this.BtnClearExitJingle = ((System.Windows.Controls.Button)(target));
            this.BtnClearExitJingle.Click += new System.Windows.RoutedEventHandler(this.OnClearExitJingleClick);
            break;
            case 279:
            this.ChkChainAutoConnectImmediate = ((System.Windows.Controls.CheckBox)(target));
            this.ChkChainAutoConnectImmediate.Checked += new System.Windows.RoutedEventHandler(this.OnChainAutoConnectImmediateChanged);
            this.ChkChainAutoConnectImmediate.Unchecked += new System.Windows.RoutedEventHandler(this.OnChainAutoConnectImmediateChanged);
            break;
            case 280:
            this.LeftDuplexControls = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 281:
            this.ChkAecEchoCancellation = ((System.Windows.Controls.CheckBox)(target));
            this.ChkAecEchoCancellation.Click += new System.Windows.RoutedEventHandler(this.OnToggleAecClick);
            break;
            case 282:
            this.BtnAllStationsCue = ((System.Windows.Controls.Button)(target));
            this.BtnAllStationsCue.Click += new System.Windows.RoutedEventHandler(this.OnAllStationsCueClick);
            break;
            case 283:
            this.DotWebRtcLatency = ((System.Windows.Shapes.Ellipse)(target));
            break;
            case 284:
            this.TxtWebRtcMetrics = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 285:
            this.BadgeWebRtcLicense = ((System.Windows.Controls.Border)(target));
            break;
            case 286:
            this.TxtWebRtcLicenseIcon = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 287:
            this.TxtWebRtcLicenseBadge = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 288:
            this.SubPanelChain = ((System.Windows.Controls.Grid)(target));
            break;
            case 289:
            this.TxtRepeatersHeaderTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 290:
            this.TxtAlliedStationsCount = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 291:
            this.BtnAddAlliedStation = ((System.Windows.Controls.Button)(target));
            this.BtnAddAlliedStation.Click += new System.Windows.RoutedEventHandler(this.OnAddAlliedStationClick);
            break;
            case 292:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRemoveAlliedStationClick);
            break;
            case 293:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRefreshAlliedStationsClick);
            break;
            case 294:
            this.DgAlliedStations = ((System.Windows.Controls.DataGrid)(target));
            break;
            case 297:
            this.SubPanelDuplex = ((System.Windows.Controls.Grid)(target));
            break;
            case 298:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAlliedStationClick);
            break;
            case 299:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRefreshAlliedStationsClick);
            break;
            case 300:
            this.DgDuplexStations = ((System.Windows.Controls.DataGrid)(target));
            break;
            case 305:
            this.DotTitanStatus = ((System.Windows.Shapes.Ellipse)(target));
            break;
            case 306:
            this.TxtTitanIntegrationStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 307:
            ((System.Windows.Controls.StackPanel)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnStreamingStatusFooterClick);
            break;
            case 308:
            this.DotNativeStreamingStatus = ((System.Windows.Shapes.Ellipse)(target));
            break;
            case 309:
            this.TxtNativeStreamingStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 310:
            ((System.Windows.Controls.StackPanel)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnDspStatusFooterClick);
            break;
            case 311:
            this.DotDspStatus = ((System.Windows.Shapes.Ellipse)(target));
            break;
            case 312:
            this.TxtDspStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 313:
            this.TxtFooterVersion = ((System.Windows.Controls.TextBlock)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}
