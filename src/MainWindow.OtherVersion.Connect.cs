using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using eBossStudio.Core.Models;
using ManagedBass;
using alreTia.Controls;

namespace alreTia;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
{
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 1:
            ((MainWindow)(target)).SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnWindowSizeChanged);
            break;
        case 2:
            this.RootMainGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 3:
            ((System.Windows.UIElement)(target)).MouseRightButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnTitleBarMouseRightButtonUp);
            break;
        case 4:
            this.BtnTitleMinimize = ((System.Windows.Controls.Button)(target));
            this.BtnTitleMinimize.Click += new System.Windows.RoutedEventHandler(this.OnTitleMinimizeClick);
            break;
        case 5:
            this.BtnTitleMaximizeRestore = ((System.Windows.Controls.Button)(target));
            this.BtnTitleMaximizeRestore.Click += new System.Windows.RoutedEventHandler(this.OnTitleMaximizeRestoreClick);
            break;
        case 6:
            this.PathMaximizeRestore = ((System.Windows.Shapes.Path)(target));
            break;
        case 7:
            this.BtnTitleClose = ((System.Windows.Controls.Button)(target));
            this.BtnTitleClose.Click += new System.Windows.RoutedEventHandler(this.OnTitleCloseClick);
            break;
        case 8:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnClearPlaylistClick);
            break;
        case 9:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLoadPlaylistClick);
            break;
        case 10:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
        case 11:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSavePlaylistClick);
            break;
        case 12:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExitClick);
            break;
        case 13:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAudioFilesClick);
            break;
        case 14:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddInternetStreamClick);
            break;
        case 15:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenInterconnectTabClick);
            break;
        case 16:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddRandomFileFromFolderClick);
            break;
        case 17:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddTimeClick);
            break;
        case 18:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
        case 19:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
        case 20:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddStopCommandClick);
            break;
        case 21:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddSilencePauseClick);
            break;
        case 22:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnShufflePlaylistClick);
            break;
        case 23:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenDspProcessorClick);
            break;
        case 24:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAutoDjConfigClick);
            break;
        case 25:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenInterconnectTabClick);
            break;
        case 26:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenSeparationRulesClick);
            break;
        case 27:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenSongManagerClick);
            break;
        case 28:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenDuplicateFinderClick);
            break;
        case 29:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAudioNormalizerClick);
            break;
        case 30:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenMiniShazamClick);
            break;
        case 31:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenBatchMiniShazamClick);
            break;
        case 32:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnScanFolderClick);
            break;
        case 33:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnBatchAutoCueClick);
            break;
        case 34:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnForceTitanSyncClick);
            break;
        case 35:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficClick);
            break;
        case 36:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficPlanClick);
            break;
        case 37:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenMusicalClockClick);
            break;
        case 38:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenAutoDjConfigClick);
            break;
        case 39:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
        case 40:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficAuditClick);
            break;
        case 41:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenMusicAuditReportClick);
            break;
        case 42:
            this.MenuThemeDark = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeDark.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeDark);
            break;
        case 43:
            this.MenuThemeSlate = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeSlate.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeSlate);
            break;
        case 44:
            this.MenuThemeCharcoal = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeCharcoal.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeCharcoal);
            break;
        case 45:
            this.MenuThemeLight = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeLight.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeLight);
            break;
        case 46:
            this.MenuThemeClassic = ((System.Windows.Controls.MenuItem)(target));
            this.MenuThemeClassic.Click += new System.Windows.RoutedEventHandler(this.OnSelectThemeClassic);
            break;
        case 47:
            this.MenuLanguageRoot = ((System.Windows.Controls.MenuItem)(target));
            break;
        case 48:
            this.MenuLangEs = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangEs.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageEs);
            break;
        case 49:
            this.MenuLangEn = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangEn.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageEn);
            break;
        case 50:
            this.MenuLangPt = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangPt.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguagePt);
            break;
        case 51:
            this.MenuLangFr = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangFr.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageFr);
            break;
        case 52:
            this.MenuLangIt = ((System.Windows.Controls.MenuItem)(target));
            this.MenuLangIt.Click += new System.Windows.RoutedEventHandler(this.OnSelectLanguageIt);
            break;
        case 53:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenLanguagesFolderClick);
            break;
        case 54:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnReloadLanguagesClick);
            break;
        case 55:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenSettingsClick);
            break;
        case 56:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnToggleClockFormatClick);
            break;
        case 57:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenManualClick);
            break;
        case 58:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnVisitTelmetroClick);
            break;
        case 59:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnCheckUpdatesClick);
            break;
        case 60:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAboutClick);
            break;
        case 61:
            this.BannerRemoteCommandAlert = ((System.Windows.Controls.Border)(target));
            break;
        case 62:
            this.TxtRemoteCommandAlertMessage = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 63:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDismissRemoteCommandAlertClick);
            break;
        case 64:
            ((System.Windows.UIElement)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLogoImageClick);
            break;
        case 65:
            this.ImgStationLogo = ((System.Windows.Controls.Image)(target));
            break;
        case 66:
            this.TxtStationName = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 67:
            this.BadgeFrequency = ((System.Windows.Controls.Border)(target));
            break;
        case 68:
            this.TxtFrequency = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 69:
            this.TxtStationSlogan = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 70:
            this.BannerPromoContainer = ((System.Windows.Controls.Border)(target));
            break;
        case 71:
            this.TxtBannerBadge = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 72:
            this.TxtBannerTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 73:
            this.TxtBannerSubtitle = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 74:
            this.BtnBannerAction = ((System.Windows.Controls.Button)(target));
            this.BtnBannerAction.Click += new System.Windows.RoutedEventHandler(this.OnBannerClick);
            break;
        case 75:
            this.BadgeLicense = ((System.Windows.Controls.Border)(target));
            this.BadgeLicense.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLicenseBadgeClick);
            break;
        case 76:
            this.DotLicense = ((System.Windows.Shapes.Ellipse)(target));
            break;
        case 77:
            this.TxtLicenseBadge = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 78:
            ((System.Windows.UIElement)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnClockMouseDown);
            break;
        case 79:
            this.TxtClock = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 80:
            this.BtnSpeakTime = ((System.Windows.Controls.Button)(target));
            this.BtnSpeakTime.Click += new System.Windows.RoutedEventHandler(this.OnSpeakTimeClick);
            break;
        case 81:
            this.BtnCommercialTraffic = ((System.Windows.Controls.Button)(target));
            this.BtnCommercialTraffic.Click += new System.Windows.RoutedEventHandler(this.OnOpenCommercialTrafficClick);
            break;
        case 82:
            this.ColPreviousTracks = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
        case 83:
            this.ColNextTrack = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
        case 84:
            this.ImgLastHistoryCover = ((System.Windows.Controls.Image)(target));
            break;
        case 85:
            this.TxtLastHistoryTime = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 86:
            this.TxtLastHistoryTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 87:
            this.TxtLastHistoryArtist = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 88:
            this.ListHistory = ((System.Windows.Controls.ListView)(target));
            break;
        case 89:
            this.RowCompactHeader = ((System.Windows.Controls.RowDefinition)(target));
            break;
        case 90:
            this.ContainerCompactHeader = ((System.Windows.Controls.Grid)(target));
            break;
        case 91:
            this.GridBodyOnAir = ((System.Windows.Controls.Grid)(target));
            return;
        case 92:
            this.BorderOnAirCover = ((System.Windows.Controls.Border)(target));
            break;
        case 93:
            this.ImgOnAirCover = ((System.Windows.Controls.Image)(target));
            break;
        case 94:
            this.GridControlsOnAir = ((System.Windows.Controls.Grid)(target));
            return;
        case 95:
            this.ColStandardArtistTitle = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
        case 96:
            this.ColOnAirHeaderRight = ((System.Windows.Controls.ColumnDefinition)(target));
            break;
        case 97:
            this.ContainerStandardHeader = ((System.Windows.Controls.Grid)(target));
            break;
        case 98:
            this.PanelArtistTitle = ((System.Windows.Controls.StackPanel)(target));
            break;
        case 99:
            this.MarqueeArtistContainer = ((System.Windows.Controls.Border)(target));
            this.MarqueeArtistContainer.SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnMarqueeContainerSizeChanged);
            break;
        case 100:
            this.CanvasArtist = ((System.Windows.Controls.Canvas)(target));
            break;
        case 101:
            this.TxtOnAirArtist = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 102:
            this.TransOnAirArtist = ((System.Windows.Media.TranslateTransform)(target));
            break;
        case 103:
            this.MarqueeTitleContainer = ((System.Windows.Controls.Border)(target));
            this.MarqueeTitleContainer.SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnMarqueeContainerSizeChanged);
            break;
        case 104:
            this.CanvasTitle = ((System.Windows.Controls.Canvas)(target));
            break;
        case 105:
            this.TxtOnAirTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 106:
            this.TransOnAirTitle = ((System.Windows.Media.TranslateTransform)(target));
            break;
        case 107:
            this.PanelTimeElapsedTotal = ((System.Windows.Controls.StackPanel)(target));
            break;
        case 108:
            this.TxtTimeElapsed = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 109:
            this.TxtTimeTotal = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 110:
            this.TxtTimeRemaining = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 111:
            this.PanelVumeters = ((System.Windows.Controls.StackPanel)(target));
            break;
        case 112:
            this.PbVuLeft = ((System.Windows.Controls.ProgressBar)(target));
            break;
        case 113:
            this.PbVuRight = ((System.Windows.Controls.ProgressBar)(target));
            break;
        case 114:
            this.BadgeOnAir = ((System.Windows.Controls.Border)(target));
            break;
        case 115:
            this.TxtOnAirStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 116:
            this.WaveformContainer = ((System.Windows.Controls.Border)(target));
            return;
        case 117:
            this.OnAirWaveform = ((alreTia.Controls.WaveformVisualControl)(target));
            break;
        case 118:
            this.BtnPlay = ((System.Windows.Controls.Button)(target));
            this.BtnPlay.Click += new System.Windows.RoutedEventHandler(this.OnPlayClick);
            break;
        case 119:
            this.IconPlay = ((System.Windows.Shapes.Path)(target));
            break;
        case 120:
            this.TxtBtnPlay = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 121:
            this.BtnPause = ((System.Windows.Controls.Button)(target));
            this.BtnPause.Click += new System.Windows.RoutedEventHandler(this.OnPauseClick);
            break;
        case 122:
            this.IconPause = ((System.Windows.Shapes.Path)(target));
            break;
        case 123:
            this.TxtBtnPause = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 124:
            this.BtnStop = ((System.Windows.Controls.Button)(target));
            this.BtnStop.Click += new System.Windows.RoutedEventHandler(this.OnStopClick);
            break;
        case 125:
            this.IconStop = ((System.Windows.Shapes.Path)(target));
            break;
        case 126:
            this.TxtBtnStop = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 127:
            this.BtnNext = ((System.Windows.Controls.Button)(target));
            this.BtnNext.Click += new System.Windows.RoutedEventHandler(this.OnNextClick);
            break;
        case 128:
            this.IconNext = ((System.Windows.Shapes.Path)(target));
            break;
        case 129:
            this.TxtBtnNext = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 130:
            this.BtnCuePfl = ((System.Windows.Controls.Button)(target));
            this.BtnCuePfl.Click += new System.Windows.RoutedEventHandler(this.OnCuePflClick);
            break;
        case 131:
            this.IconCue = ((System.Windows.Shapes.Path)(target));
            break;
        case 132:
            this.TxtBtnCue = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 133:
            this.BtnTrackLoop = ((System.Windows.Controls.Button)(target));
            this.BtnTrackLoop.Click += new System.Windows.RoutedEventHandler(this.OnTrackLoopClick);
            break;
        case 134:
            this.IconLoop = ((System.Windows.Shapes.Path)(target));
            break;
        case 135:
            this.TxtBtnLoop = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 136:
            this.BorderLiveDucking = ((System.Windows.Controls.Border)(target));
            break;
        case 137:
            this.BtnManualFade = ((System.Windows.Controls.Button)(target));
            this.BtnManualFade.Click += new System.Windows.RoutedEventHandler(this.OnManualFadeToggleClick);
            break;
        case 138:
            this.SldLiveDucking = ((System.Windows.Controls.Slider)(target));
            this.SldLiveDucking.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OnLiveDuckingSliderChanged);
            break;
        case 139:
            this.TxtLiveDuckingValue = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 140:
            this.BorderNextCover = ((System.Windows.Controls.Border)(target));
            break;
        case 141:
            this.ImgNextCover = ((System.Windows.Controls.Image)(target));
            break;
        case 142:
            this.TxtNextArtist = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 143:
            this.TxtNextTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 144:
            this.TxtNextDuration = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 145:
            this.TabBtnMain = ((System.Windows.Controls.RadioButton)(target));
            this.TabBtnMain.Checked += new System.Windows.RoutedEventHandler(this.OnTabChanged);
            break;
        case 146:
            this.TabBtnEffects = ((System.Windows.Controls.RadioButton)(target));
            this.TabBtnEffects.Checked += new System.Windows.RoutedEventHandler(this.OnTabChanged);
            break;
        case 147:
            this.TabBtnInterconnect = ((System.Windows.Controls.RadioButton)(target));
            this.TabBtnInterconnect.Checked += new System.Windows.RoutedEventHandler(this.OnTabChanged);
            break;
        case 148:
            this.BtnOpenDspWindow = ((System.Windows.Controls.Button)(target));
            this.BtnOpenDspWindow.Click += new System.Windows.RoutedEventHandler(this.OnOpenDspProcessorClick);
            break;
        case 149:
            this.TabContentMain = ((System.Windows.Controls.Grid)(target));
            return;
        case 150:
            this.RbCatMusic = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatMusic.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
        case 151:
            this.RbCatSweeper = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatSweeper.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
        case 152:
            this.RbCatJingles = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatJingles.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
        case 153:
            this.RbCatSeparators = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatSeparators.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
        case 154:
            this.RbCatId = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatId.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
        case 155:
            this.RbCatStream = ((System.Windows.Controls.RadioButton)(target));
            this.RbCatStream.Checked += new System.Windows.RoutedEventHandler(this.OnAudioCategoryTabChanged);
            break;
        case 156:
            this.TxtCategoryFolderLabel = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 157:
            this.TxtCurrentCategoryFolderPath = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 158:
            this.TxtSearchLibrary = ((System.Windows.Controls.TextBox)(target));
            this.TxtSearchLibrary.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnSearchLibraryChanged);
            this.TxtSearchLibrary.GotFocus += new System.Windows.RoutedEventHandler(this.OnSearchLibraryGotFocus);
            this.TxtSearchLibrary.LostFocus += new System.Windows.RoutedEventHandler(this.OnSearchLibraryLostFocus);
            break;
        case 159:
            this.TxtSearchLibraryPlaceholder = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 160:
            this.BtnSelectCategoryFolder = ((System.Windows.Controls.Button)(target));
            this.BtnSelectCategoryFolder.Click += new System.Windows.RoutedEventHandler(this.OnSelectMusicFolderClick);
            break;
        case 161:
            this.TreeMusicFolders = ((System.Windows.Controls.TreeView)(target));
            this.TreeMusicFolders.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.OnFolderTreeSelectionChanged);
            break;
        case 162:
            this.DgLibrary = ((System.Windows.Controls.DataGrid)(target));
            this.DgLibrary.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.OnLibraryDoubleClick);
            break;
        case 163:
            this.CmLibrary = ((System.Windows.Controls.ContextMenu)(target));
            this.CmLibrary.Opened += new System.Windows.RoutedEventHandler(this.OnLibraryContextMenuOpened);
            break;
        case 164:
            this.MiLibraryAdd = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryAdd.Click += new System.Windows.RoutedEventHandler(this.OnLibraryAddToPlaylistClick);
            break;
        case 165:
            this.MiLibraryPlayDirect = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryPlayDirect.Click += new System.Windows.RoutedEventHandler(this.OnLibraryPlayDirectClick);
            break;
        case 166:
            this.MiLibraryCuePfl = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryCuePfl.Click += new System.Windows.RoutedEventHandler(this.OnLibraryCuePflClick);
            break;
        case 167:
            this.SepLibrary1 = ((System.Windows.Controls.Separator)(target));
            return;
        case 168:
            this.MiLibraryTrackMatch = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryTrackMatch.Click += new System.Windows.RoutedEventHandler(this.OnLibraryMiniShazamClick);
            break;
        case 169:
            this.MiLibraryEditCue = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryEditCue.Click += new System.Windows.RoutedEventHandler(this.OnEditCueLibraryClick);
            break;
        case 170:
            this.MiLibraryProperties = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryProperties.Click += new System.Windows.RoutedEventHandler(this.OnLibraryPropertiesClick);
            break;
        case 171:
            this.SepLibrary2 = ((System.Windows.Controls.Separator)(target));
            return;
        case 172:
            this.MiLibraryDeleteStream = ((System.Windows.Controls.MenuItem)(target));
            this.MiLibraryDeleteStream.Click += new System.Windows.RoutedEventHandler(this.OnLibraryDeleteStreamClick);
            break;
        case 173:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLibraryAddToPlaylistClick);
            break;
        case 174:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddTimeClick);
            break;
        case 175:
            this.BtnQuickSW = ((System.Windows.Controls.Button)(target));
            this.BtnQuickSW.Click += new System.Windows.RoutedEventHandler(this.OnInsertSweeperClick);
            break;
        case 176:
            this.BtnQuickJingle = ((System.Windows.Controls.Button)(target));
            this.BtnQuickJingle.Click += new System.Windows.RoutedEventHandler(this.OnInsertJingleClick);
            break;
        case 177:
            this.BtnQuickSP = ((System.Windows.Controls.Button)(target));
            this.BtnQuickSP.Click += new System.Windows.RoutedEventHandler(this.OnInsertSeparatorClick);
            break;
        case 178:
            this.BtnQuickID = ((System.Windows.Controls.Button)(target));
            this.BtnQuickID.Click += new System.Windows.RoutedEventHandler(this.OnInsertStationIdClick);
            break;
        case 179:
            this.BtnQuickStream = ((System.Windows.Controls.Button)(target));
            this.BtnQuickStream.Click += new System.Windows.RoutedEventHandler(this.OnAddInternetStreamClick);
            break;
        case 180:
            this.BtnDailyScheduleClock = ((System.Windows.Controls.Button)(target));
            this.BtnDailyScheduleClock.Click += new System.Windows.RoutedEventHandler(this.OnDailyScheduleClockClick);
            break;
        case 181:
            this.IconDailyClock = ((System.Windows.Shapes.Path)(target));
            break;
        case 182:
            this.TxtDailyClockTitle = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 183:
            this.TxtActivePlaylistName = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 184:
            this.BorderUpcomingEvent = ((System.Windows.Controls.Border)(target));
            break;
        case 185:
            this.TxtUpcomingIcon = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 186:
            this.TxtUpcomingEventNotice = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 187:
            this.ChkDeleteOnPlay = ((System.Windows.Controls.CheckBox)(target));
            this.ChkDeleteOnPlay.Checked += new System.Windows.RoutedEventHandler(this.OnDeleteOnPlayChanged);
            this.ChkDeleteOnPlay.Unchecked += new System.Windows.RoutedEventHandler(this.OnDeleteOnPlayChanged);
            break;
        case 188:
            this.ChkLoopPlaylist = ((System.Windows.Controls.CheckBox)(target));
            this.ChkLoopPlaylist.Checked += new System.Windows.RoutedEventHandler(this.OnLoopPlaylistChanged);
            this.ChkLoopPlaylist.Unchecked += new System.Windows.RoutedEventHandler(this.OnLoopPlaylistChanged);
            break;
        case 189:
            this.ToggleAutoDj = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.ToggleAutoDj.Click += new System.Windows.RoutedEventHandler(this.OnToggleAutoDjClick);
            break;
        case 190:
            this.ToggleAutoMix = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.ToggleAutoMix.Click += new System.Windows.RoutedEventHandler(this.OnToggleAutoMixClick);
            break;
        case 191:
            this.BtnAutoMixSettings = ((System.Windows.Controls.Button)(target));
            this.BtnAutoMixSettings.Click += new System.Windows.RoutedEventHandler(this.OnOpenAutoDjConfigClick);
            break;
        case 192:
            this.DgPlaylist = ((System.Windows.Controls.DataGrid)(target));
            this.DgPlaylist.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.OnPlaylistDoubleClick);
            this.DgPlaylist.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.OnPlaylistPreviewKeyDown);
            break;
        case 193:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistPlayDirectClick);
            break;
        case 194:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistPlayNextClick);
            break;
        case 195:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistMiniShazamClick);
            break;
        case 196:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnEditCuePlaylistClick);
            break;
        case 197:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPlaylistPropertiesClick);
            break;
        case 198:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAudioFilesClick);
            break;
        case 199:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddInternetStreamClick);
            break;
        case 200:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddWebRtcLinkClick);
            break;
        case 201:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddRandomFileFromFolderClick);
            break;
        case 202:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddTimeClick);
            break;
        case 203:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
        case 204:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
        case 205:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddStopCommandClick);
            break;
        case 206:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddSilencePauseClick);
            break;
        case 207:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnShufflePlaylistClick);
            break;
        case 208:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveUpClick);
            break;
        case 209:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveDownClick);
            break;
        case 210:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRemoveTrackClick);
            break;
        case 211:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnEditCuePlaylistClick);
            break;
        case 212:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveUpClick);
            break;
        case 213:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMoveDownClick);
            break;
        case 214:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddCommercialBlockToPlaylistClick);
            break;
        case 215:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRemoveTrackClick);
            break;
        case 216:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSavePlaylistClick);
            break;
        case 217:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLoadPlaylistClick);
            break;
        case 218:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAppendPlaylistClick);
            break;
        case 219:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnClearPlaylistClick);
            break;
        case 220:
            this.TabContentEffects = ((System.Windows.Controls.Grid)(target));
            return;
        case 221:
            this.RbCartwallJingles = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallJingles.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
        case 222:
            this.RbCartwallSweepers = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallSweepers.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
        case 223:
            this.RbCartwallEffects = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallEffects.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
        case 224:
            this.RbCartwallBeds = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallBeds.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
        case 225:
            this.RbCartwallHumor = ((System.Windows.Controls.RadioButton)(target));
            this.RbCartwallHumor.Checked += new System.Windows.RoutedEventHandler(this.OnCartwallCategoryChanged);
            break;
        case 226:
            this.CartwallGrid = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            break;
        case 227:
            this.TabContentInterconnect = ((System.Windows.Controls.Grid)(target));
            return;
        case 228:
            this.SubTabBtnChain = ((System.Windows.Controls.RadioButton)(target));
            this.SubTabBtnChain.Checked += new System.Windows.RoutedEventHandler(this.OnInterconnectSubTabChanged);
            break;
        case 229:
            this.SubTabBtnDuplex = ((System.Windows.Controls.RadioButton)(target));
            this.SubTabBtnDuplex.Checked += new System.Windows.RoutedEventHandler(this.OnInterconnectSubTabChanged);
            break;
        case 230:
            this.TxtWebRtcCircuitCode = ((System.Windows.Controls.TextBox)(target));
            break;
        case 231:
            this.BtnWebRtcConnect = ((System.Windows.Controls.Button)(target));
            this.BtnWebRtcConnect.Click += new System.Windows.RoutedEventHandler(this.OnWebRtcConnectClick);
            break;
        case 232:
            this.DotWebRtcLatency = ((System.Windows.Shapes.Ellipse)(target));
            break;
        case 233:
            this.TxtWebRtcMetrics = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 234:
            this.BadgeWebRtcLicense = ((System.Windows.Controls.Border)(target));
            break;
        case 235:
            this.TxtWebRtcLicenseIcon = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 236:
            this.TxtWebRtcLicenseBadge = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 237:
            this.SubPanelChain = ((System.Windows.Controls.Grid)(target));
            return;
        case 238:
            this.RbRoleBroadcaster = ((System.Windows.Controls.RadioButton)(target));
            this.RbRoleBroadcaster.Checked += new System.Windows.RoutedEventHandler(this.OnWebRtcRoleChanged);
            break;
        case 239:
            this.RbRoleSubscriber = ((System.Windows.Controls.RadioButton)(target));
            this.RbRoleSubscriber.Checked += new System.Windows.RoutedEventHandler(this.OnWebRtcRoleChanged);
            break;
        case 240:
            this.PanelMatrizControls = ((System.Windows.Controls.Border)(target));
            return;
        case 241:
            this.BtnForceChainNow = ((System.Windows.Controls.Button)(target));
            this.BtnForceChainNow.Click += new System.Windows.RoutedEventHandler(this.OnForceChainNowClick);
            break;
        case 242:
            this.BtnChainAfterTrack = ((System.Windows.Controls.Button)(target));
            this.BtnChainAfterTrack.Click += new System.Windows.RoutedEventHandler(this.OnChainAfterCurrentTrackClick);
            break;
        case 243:
            this.CmbCommercialBreakDuration = ((System.Windows.Controls.ComboBox)(target));
            break;
        case 244:
            this.BtnStartCommercialBreak = ((System.Windows.Controls.Button)(target));
            this.BtnStartCommercialBreak.Click += new System.Windows.RoutedEventHandler(this.OnStartCommercialBreakClick);
            break;
        case 245:
            this.BtnReleaseChain = ((System.Windows.Controls.Button)(target));
            this.BtnReleaseChain.Click += new System.Windows.RoutedEventHandler(this.OnReleaseChainClick);
            break;
        case 246:
            this.PanelRepetidoraControls = ((System.Windows.Controls.Border)(target));
            return;
        case 247:
            this.TxtRepeaterChainStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 248:
            this.TxtRepeaterModeInfo = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 249:
            this.TxtRepeaterFailSafeInfo = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 250:
            this.PbWebRtcVuL = ((System.Windows.Controls.ProgressBar)(target));
            break;
        case 251:
            this.PbWebRtcVuR = ((System.Windows.Controls.ProgressBar)(target));
            break;
        case 252:
            this.BtnRepeaterOverride = ((System.Windows.Controls.Button)(target));
            this.BtnRepeaterOverride.Click += new System.Windows.RoutedEventHandler(this.OnRepeaterOverrideClick);
            break;
        case 253:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAlliedStationClick);
            break;
        case 254:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRemoveAlliedStationClick);
            break;
        case 255:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRefreshAlliedStationsClick);
            break;
        case 256:
            this.DgAlliedStations = ((System.Windows.Controls.DataGrid)(target));
            break;
        case 257:
            this.SubPanelDuplex = ((System.Windows.Controls.Grid)(target));
            return;
        case 258:
            this.ChkAecEchoCancellation = ((System.Windows.Controls.CheckBox)(target));
            this.ChkAecEchoCancellation.Click += new System.Windows.RoutedEventHandler(this.OnToggleAecClick);
            break;
        case 259:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAddAlliedStationClick);
            break;
        case 260:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAllStationsCueClick);
            break;
        case 261:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnRefreshAlliedStationsClick);
            break;
        case 262:
            this.DgDuplexStations = ((System.Windows.Controls.DataGrid)(target));
            return;
        case 265:
            this.DotTitanStatus = ((System.Windows.Shapes.Ellipse)(target));
            break;
        case 266:
            this.TxtTitanIntegrationStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 267:
            ((System.Windows.UIElement)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnStreamingStatusFooterClick);
            break;
        case 268:
            this.DotNativeStreamingStatus = ((System.Windows.Shapes.Ellipse)(target));
            break;
        case 269:
            this.TxtNativeStreamingStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 270:
            ((System.Windows.UIElement)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.OnDspStatusFooterClick);
            break;
        case 271:
            this.DotDspStatus = ((System.Windows.Shapes.Ellipse)(target));
            break;
        case 272:
            this.TxtDspStatus = ((System.Windows.Controls.TextBlock)(target));
            break;
        case 273:
            this.TxtFooterVersion = ((System.Windows.Controls.TextBlock)(target));
            break;
        default:
            this._contentLoaded = true;
            break;
        }
    }
}
