/*
 * Builds the login window's visual tree in code. InitializeComponent creates each control through
 * local helpers, registers named ones in a NameScope, and binds visibility, style classes, text
 * and commands to DataContext paths such as IsQrTabActive or ErrorMessage. Children are stacked in
 * one root Panel with the prompt scrims last, so a visible scrim draws over the form. Text passes
 * through Localize and colours through BindResource. The scope is attached and completed only
 * after every control is registered.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Login;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Assigned in InitializeComponent; null! only silences nullability, so these must not be read
    /// before it runs.
    /// </summary>
    internal Border LogoHeader = null!;
    internal ColorIcon HeaderLogo = null!;
    internal TextBlock HeaderTitle = null!;
    internal DockPanel TabArea = null!;
    internal StackPanel TabBar = null!;
    internal Button QrTabButton = null!;
    internal Button PasswordTabButton = null!;
    internal Button SmsTabButton = null!;
    internal StackPanel AgreementRow = null!;
    internal Button AgreementCheckboxButton = null!;
    internal Button UserAgreementLink = null!;
    internal Button PrivacyPolicyLink = null!;
    internal StackPanel ThirdPartyArea = null!;
    internal StackPanel ThirdPartyChannels = null!;
    internal Button WechatChannelButton = null!;
    internal Button QqChannelButton = null!;
    internal Button AlipayChannelButton = null!;
    internal QrLoginView QrTab = null!;
    internal PasswordLoginView PasswordTab = null!;
    internal SmsLoginView SmsTab = null!;
    internal Button ReturnToPreviousAccountButton = null!;
    internal Border AgreementPromptScrim = null!;
    internal TextBlock AgreementPromptText = null!;
    internal Button DeclineAgreementButton = null!;
    internal Button AgreeAndContinueButton = null!;
    internal Border ErrorAlertScrim = null!;
    internal TextBlock ErrorAlertMessage = null!;
    internal Button ErrorAlertOkButton = null!;
    internal Border LoginHistoryRemoveScrim = null!;
    internal Button LoginHistoryRemoveCancelButton = null!;
    internal Button LoginHistoryRemoveConfirmButton = null!;
    internal Border RebindConfirmScrim = null!;
    internal Button RebindYesButton = null!;
    internal Button RebindNoButton = null!;
    internal Button RebindCancelButton = null!;
    internal Border EnvSwitchScrim = null!;
    internal Border EnvSwitchCard = null!;
    internal TextBlock EnvGrayStateLabel = null!;
    internal ToggleSwitch EnvGrayToggle = null!;
    internal TextBlock EnvEc115StateLabel = null!;
    internal ToggleSwitch EnvEc115Toggle = null!;
    internal TextBlock EnvIntranetStateLabel = null!;
    internal ToggleSwitch EnvIntranetToggle = null!;
    internal TextBlock EnvTransferLogStateLabel = null!;
    internal ToggleSwitch EnvTransferLogToggle = null!;
    internal Button EnvRevealLogsButton = null!;
    internal Button EnvSwitchCancelButton = null!;

    /// <summary>
    /// Each scrim's IsVisible binding decides whether its overlay shows. The error scrim shows
    /// whenever ErrorMessage is non-empty. An empty or null message hides it.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        Button CreateTab(string name, string title, string activePath, EventHandler<RoutedEventArgs> onClick)
        {
            var titleBlock = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            titleBlock.Classes.Add("tabTitle");
            Localize(titleBlock, TextBlock.TextProperty, title);
            var indicator = new Border { HorizontalAlignment = HorizontalAlignment.Center };
            indicator.Classes.Add("tabIndicator");

            var button = Named(new Button { Content = new StackPanel { Children = { titleBlock, indicator } } }, name);
            button.Classes.Add("plain");
            button.Classes.Add("loginTab");
            button.BindClass("active", new Binding(activePath), null);
            button.Click += onClick;
            return button;
        }

        Button CreateChannel(string name, string assetPath, EventHandler<RoutedEventArgs> onClick)
        {
            var button = Named(new Button { Content = new ColorIcon { AssetPath = assetPath, Size = 36 } }, name);
            button.Classes.Add("plain");
            button.Click += onClick;
            return button;
        }

        Button CreatePromptButton(string name, string text, string variant)
        {
            var button = Named(new Button(), name);
            button.Classes.Add("promptAction");
            button.Classes.Add(variant);
            Localize(button, ContentControl.ContentProperty, text);
            return button;
        }

        Border CreatePromptCard(StackPanel content)
        {
            var card = new Border
            {
                Width = 320,
                CornerRadius = new CornerRadius(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 8 24 0 #2E000000"),
                Child = content,
            };
            BindResource(card, Border.BackgroundProperty, "X115.SurfaceElevated");
            return card;
        }

        Border CreateScrim(string name, Binding visibility, Control card)
        {
            var scrim = Named(new Border
            {
                Background = new ImmutableSolidColorBrush(0x59000000u),
                Child = card,
            }, name);
            scrim.Bind(IsVisibleProperty, visibility);
            return scrim;
        }

        Rectangle CreateEnvDivider()
        {
            var divider = new Rectangle { Width = 200, Height = 1, HorizontalAlignment = HorizontalAlignment.Center };
            BindResource(divider, Shape.FillProperty, "X115.Divider");
            return divider;
        }

        Grid CreateEnvRow(ClientIconAsset asset, string title, string labelName, string statePath,
            string toggleName, string enabledPath, out TextBlock stateLabel, out ToggleSwitch toggle)
        {
            var icon = new ClientIcon
            {
                Asset = asset,
                Size = 14,
                Width = 20,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(icon, ClientIcon.ForegroundProperty, "X115.TextSub");
            Grid.SetColumn(icon, 0);

            var titleBlock = CreateText(title, 13, "textMain");

            stateLabel = Named(new TextBlock { FontSize = 11 }, labelName);
            stateLabel.Classes.Add("textSub");
            stateLabel.Bind(TextBlock.TextProperty, new Binding(statePath));

            var texts = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(10, 0, 12, 0),
                Children = { titleBlock, stateLabel },
            };
            Grid.SetColumn(texts, 1);

            toggle = Named(new ToggleSwitch
            {
                OnContent = "",
                OffContent = "",
                MinWidth = 0,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            }, toggleName);
            toggle.Bind(ToggleSwitch.IsCheckedProperty, new Binding(enabledPath) { Mode = BindingMode.TwoWay });
            Grid.SetColumn(toggle, 2);

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { icon, texts, toggle },
            };
        }

        Width = 460;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Localize(this, TitleProperty, "115生活");
        BindResource(this, BackgroundProperty, "X115.Surface");

        IValueConverter stringNotEmpty = StringConverters.IsNotNullOrEmpty;
        Resources["StringNotEmpty"] = stringNotEmpty;

        // Logo header
        HeaderLogo = Named(new ColorIcon
        {
            AssetPath = "Client/logo_icon/win/logo_128",
            BitmapInterpolationMode = BitmapInterpolationMode.HighQuality,
            Size = 40,
        }, "HeaderLogo");

        HeaderTitle = Named(CreateText("115生活", 20, "textMain"), "HeaderTitle");
        HeaderTitle.FontWeight = FontWeight.SemiBold;
        HeaderTitle.LetterSpacing = 1;
        HeaderTitle.VerticalAlignment = VerticalAlignment.Center;

        LogoHeader = Named(new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Margin = new Thickness(0, 16, 0, 22),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { HeaderLogo, HeaderTitle },
            },
        }, "LogoHeader");
        LogoHeader.Bind(IsVisibleProperty, new Binding("IsLogoHeaderVisible"));
        LogoHeader.PointerPressed += OnLogoPressed;
        Grid.SetRow(LogoHeader, 0);

        // Tab bar
        QrTabButton = CreateTab("QrTabButton", "扫码登录", "IsQrTabActive", OnQrTabClick);
        PasswordTabButton = CreateTab("PasswordTabButton", "账号登录", "IsPasswordTabActive", OnPasswordTabClick);
        SmsTabButton = CreateTab("SmsTabButton", "短信登录", "IsSmsTabActive", OnSmsTabClick);

        TabBar = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24),
            Children = { QrTabButton, PasswordTabButton, SmsTabButton },
        }, "TabBar");
        DockPanel.SetDock(TabBar, Dock.Top);

        // Agreement row
        var checkMark = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M1.8,4.4 L3.7,6.3 L7.4,2.3"),
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        checkMark.Bind(IsVisibleProperty, new Binding("IsAgreementAccepted"));

        var checkbox = new Border { Child = checkMark };
        checkbox.Classes.Add("loginCheckbox");
        checkbox.Classes.Add("circular");
        checkbox.BindClass("checked", new Binding("IsAgreementAccepted"), null);

        AgreementCheckboxButton = Named(new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = checkbox,
        }, "AgreementCheckboxButton");
        AgreementCheckboxButton.Classes.Add("plain");
        AgreementCheckboxButton.Click += OnToggleAgreementClick;

        var agreePrefix = CreateText("我已阅读并同意 ", 11, "textMuted");
        agreePrefix.VerticalAlignment = VerticalAlignment.Center;

        UserAgreementLink = Named(new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateText("《用户服务协议》", 11),
        }, "UserAgreementLink");
        UserAgreementLink.Classes.Add("plain");
        UserAgreementLink.Classes.Add("linkBrand");
        UserAgreementLink.Click += OnOpenUserAgreementClick;

        var agreeJoin = CreateText("和", 11, "textMuted");
        agreeJoin.VerticalAlignment = VerticalAlignment.Center;

        PrivacyPolicyLink = Named(new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateText("《隐私政策》", 11),
        }, "PrivacyPolicyLink");
        PrivacyPolicyLink.Classes.Add("plain");
        PrivacyPolicyLink.Classes.Add("linkBrand");
        PrivacyPolicyLink.Click += OnOpenPrivacyPolicyClick;

        AgreementRow = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 12),
            Children = { AgreementCheckboxButton, agreePrefix, UserAgreementLink, agreeJoin, PrivacyPolicyLink },
        }, "AgreementRow");
        DockPanel.SetDock(AgreementRow, Dock.Bottom);

        // Third-party sign-in
        var leftRule = new Rectangle
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        BindResource(leftRule, Shape.FillProperty, "X115.Divider");
        Grid.SetColumn(leftRule, 0);

        var otherWays = CreateText("其他登录方式", 12, "textMuted");
        Grid.SetColumn(otherWays, 1);

        var rightRule = new Rectangle
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        BindResource(rightRule, Shape.FillProperty, "X115.Divider");
        Grid.SetColumn(rightRule, 2);

        WechatChannelButton = CreateChannel("WechatChannelButton", "Client/platform/wechat", OnWechatLoginClick);
        QqChannelButton = CreateChannel("QqChannelButton", "Client/platform/qq", OnQqLoginClick);
        AlipayChannelButton = CreateChannel("AlipayChannelButton", "Client/platform/alipay", OnAlipayLoginClick);

        ThirdPartyChannels = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { WechatChannelButton, QqChannelButton, AlipayChannelButton },
        }, "ThirdPartyChannels");

        ThirdPartyArea = Named(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                    Children = { leftRule, otherWays, rightRule },
                },
                ThirdPartyChannels,
            },
        }, "ThirdPartyArea");
        DockPanel.SetDock(ThirdPartyArea, Dock.Bottom);

        // Tab content
        QrTab = Named(new QrLoginView { VerticalAlignment = VerticalAlignment.Top }, "QrTab");
        QrTab.Bind(IsVisibleProperty, new Binding("IsQrTabActive"));
        PasswordTab = Named(new PasswordLoginView { VerticalAlignment = VerticalAlignment.Top }, "PasswordTab");
        PasswordTab.Bind(IsVisibleProperty, new Binding("IsPasswordTabActive"));
        SmsTab = Named(new SmsLoginView { VerticalAlignment = VerticalAlignment.Top }, "SmsTab");
        SmsTab.Bind(IsVisibleProperty, new Binding("IsSmsTabActive"));

        TabArea = Named(new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                TabBar,
                AgreementRow,
                ThirdPartyArea,
                new Panel { Children = { QrTab, PasswordTab, SmsTab } },
            },
        }, "TabArea");
        TabArea.Bind(IsVisibleProperty, new Binding("IsTabAreaVisible"));

        var body = new Panel { Children = { new RegisterView(), new BindMobileView(), TabArea } };
        Grid.SetRow(body, 1);

        var mainGrid = new Grid
        {
            Margin = new Thickness(40, 0, 40, 0),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { LogoHeader, body },
        };

        // Back to the previous account
        var backText = CreateText("返回", 13, "textSub");
        backText.VerticalAlignment = VerticalAlignment.Center;

        ReturnToPreviousAccountButton = Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 10, 0, 0),
            Padding = new Thickness(8, 0, 8, 0),
            Height = 26,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new ClientIcon
                    {
                        Asset = ClientIconAsset.ArrowLeft,
                        Size = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    backText,
                },
            },
        }, "ReturnToPreviousAccountButton");
        ReturnToPreviousAccountButton.Classes.Add("plain");
        ReturnToPreviousAccountButton.Bind(IsVisibleProperty, new Binding("CanReturnToPreviousAccount"));
        Localize(ReturnToPreviousAccountButton, ToolTip.TipProperty, "放弃添加，回到原账号");
        ReturnToPreviousAccountButton.Click += OnReturnToPreviousAccountClick;

        // Agreement prompt
        var agreementTitle = CreateText("服务协议和隐私政策指引", 16, "textMain");
        agreementTitle.FontWeight = FontWeight.SemiBold;
        agreementTitle.HorizontalAlignment = HorizontalAlignment.Center;

        var closeIcon = new ClientIcon { Asset = ClientIconAsset.Close, Size = 12 };
        BindResource(closeIcon, ClientIcon.ForegroundProperty, "X115.TextMuted");
        var closeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right, Content = closeIcon };
        closeButton.Classes.Add("plain");
        closeButton.Click += OnDeclineAgreementClick;

        AgreementPromptText = Named(new TextBlock
        {
            Margin = new Thickness(20, 16, 20, 0),
            FontSize = 13,
            LineSpacing = 6,
            TextWrapping = TextWrapping.Wrap,
        }, "AgreementPromptText");
        AgreementPromptText.Classes.Add("textMain");

        DeclineAgreementButton = CreatePromptButton("DeclineAgreementButton", "不同意", "promptSecondary");
        DeclineAgreementButton.Click += OnDeclineAgreementClick;
        Grid.SetColumn(DeclineAgreementButton, 0);

        AgreeAndContinueButton = CreatePromptButton("AgreeAndContinueButton", "同意并继续", "promptPrimary");
        AgreeAndContinueButton.Click += OnAgreeAndContinueClick;
        Grid.SetColumn(AgreeAndContinueButton, 2);

        AgreementPromptScrim = CreateScrim("AgreementPromptScrim", new Binding("IsAgreementPromptVisible"),
            CreatePromptCard(new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        Margin = new Thickness(20, 22, 20, 0),
                        Children = { agreementTitle, closeButton },
                    },
                    AgreementPromptText,
                    new Grid
                    {
                        Margin = new Thickness(20),
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Children = { DeclineAgreementButton, AgreeAndContinueButton },
                    },
                },
            }));

        // Error alert
        var errorTitle = CreateText("提示", 16, "textMain");
        errorTitle.Margin = new Thickness(20, 22, 20, 0);
        errorTitle.FontWeight = FontWeight.SemiBold;
        errorTitle.HorizontalAlignment = HorizontalAlignment.Center;

        ErrorAlertMessage = Named(new TextBlock
        {
            Margin = new Thickness(20, 12, 20, 0),
            FontSize = 13,
            LineSpacing = 6,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "ErrorAlertMessage");
        ErrorAlertMessage.Classes.Add("textSub");
        ErrorAlertMessage.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));

        ErrorAlertOkButton = CreatePromptButton("ErrorAlertOkButton", "好", "promptPrimary");
        ErrorAlertOkButton.Margin = new Thickness(20);
        ErrorAlertOkButton.Click += OnDismissErrorClick;

        ErrorAlertScrim = CreateScrim("ErrorAlertScrim", new Binding("ErrorMessage") { Converter = stringNotEmpty },
            CreatePromptCard(new StackPanel { Children = { errorTitle, ErrorAlertMessage, ErrorAlertOkButton } }));

        // Login history removal
        var removeTitle = CreateText("删除该账号的登录记录？", 16, "textMain");
        removeTitle.Margin = new Thickness(20, 22, 20, 0);
        removeTitle.FontWeight = FontWeight.SemiBold;
        removeTitle.HorizontalAlignment = HorizontalAlignment.Center;
        removeTitle.TextWrapping = TextWrapping.Wrap;

        var removeMessage = CreateText("删除后，该账号不再出现在登录列表中，已记住的密码也会一并清除。", 13, "textSub");
        removeMessage.Margin = new Thickness(20, 12, 20, 0);
        removeMessage.LineSpacing = 6;
        removeMessage.TextAlignment = TextAlignment.Center;
        removeMessage.TextWrapping = TextWrapping.Wrap;

        LoginHistoryRemoveCancelButton = CreatePromptButton("LoginHistoryRemoveCancelButton", "取消", "promptSecondary");
        LoginHistoryRemoveCancelButton.Bind(Button.CommandProperty, new Binding("CancelLoginHistoryRemoveCommand"));
        Grid.SetColumn(LoginHistoryRemoveCancelButton, 0);

        LoginHistoryRemoveConfirmButton = CreatePromptButton("LoginHistoryRemoveConfirmButton", "删除", "promptDanger");
        LoginHistoryRemoveConfirmButton.Bind(Button.CommandProperty, new Binding("ConfirmLoginHistoryRemoveCommand"));
        Grid.SetColumn(LoginHistoryRemoveConfirmButton, 2);

        LoginHistoryRemoveScrim = CreateScrim("LoginHistoryRemoveScrim", new Binding("IsLoginHistoryRemovePromptVisible"),
            CreatePromptCard(new StackPanel
            {
                Children =
                {
                    removeTitle,
                    removeMessage,
                    new Grid
                    {
                        Margin = new Thickness(20),
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Children = { LoginHistoryRemoveCancelButton, LoginHistoryRemoveConfirmButton },
                    },
                },
            }));

        // Rebind confirmation
        var rebindTitle = CreateText("该115账号已绑定对应第三方账号", 16, "textMain");
        rebindTitle.Margin = new Thickness(20, 22, 20, 0);
        rebindTitle.FontWeight = FontWeight.SemiBold;
        rebindTitle.TextAlignment = TextAlignment.Center;
        rebindTitle.TextWrapping = TextWrapping.Wrap;

        var rebindMessage = CreateText("是否重新绑定当前第三方账号并登录？", 13, "textSub");
        rebindMessage.Margin = new Thickness(20, 12, 20, 0);
        rebindMessage.TextAlignment = TextAlignment.Center;
        rebindMessage.TextWrapping = TextWrapping.Wrap;

        RebindYesButton = CreatePromptButton("RebindYesButton", "换绑并登录", "promptPrimary");
        RebindYesButton.Click += OnRebindYesClick;
        RebindNoButton = CreatePromptButton("RebindNoButton", "直接登录", "promptSecondary");
        RebindNoButton.Click += OnRebindNoClick;
        RebindCancelButton = CreatePromptButton("RebindCancelButton", "取消", "promptQuiet");
        RebindCancelButton.Click += OnRebindCancelClick;

        RebindConfirmScrim = CreateScrim("RebindConfirmScrim", new Binding("IsRebindPromptVisible"),
            CreatePromptCard(new StackPanel
            {
                Children =
                {
                    rebindTitle,
                    rebindMessage,
                    new StackPanel
                    {
                        Margin = new Thickness(20),
                        Spacing = 10,
                        Children = { RebindYesButton, RebindNoButton, RebindCancelButton },
                    },
                },
            }));

        // Environment switch
        var envTitle = CreateText("环境切换", 16, "textMain");
        envTitle.FontWeight = FontWeight.SemiBold;
        envTitle.HorizontalAlignment = HorizontalAlignment.Center;

        var grayRow = CreateEnvRow(ClientIconAsset.StatusWarningLine, "灰度环境", "EnvGrayStateLabel", "GrayEnvStateText",
            "EnvGrayToggle", "IsGrayEnvEnabled", out EnvGrayStateLabel, out EnvGrayToggle);
        var ec115Row = CreateEnvRow(ClientIconAsset.Lock, "ec115 加密", "EnvEc115StateLabel", "Ec115StateText",
            "EnvEc115Toggle", "IsEc115Enabled", out EnvEc115StateLabel, out EnvEc115Toggle);
        var intranetRow = CreateEnvRow(ClientIconAsset.Link, "内网环境", "EnvIntranetStateLabel", "IntranetStateText",
            "EnvIntranetToggle", "IsIntranetEnabled", out EnvIntranetStateLabel, out EnvIntranetToggle);
        var transferLogRow = CreateEnvRow(ClientIconAsset.Report, "传输失败日志", "EnvTransferLogStateLabel", "TransferLogStateText",
            "EnvTransferLogToggle", "IsTransferLogEnabled", out EnvTransferLogStateLabel, out EnvTransferLogToggle);

        EnvRevealLogsButton = Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = CreateText("在文件管理器中显示日志", 12),
        }, "EnvRevealLogsButton");
        EnvRevealLogsButton.Classes.Add("plain");
        EnvRevealLogsButton.Classes.Add("linkSub");
        EnvRevealLogsButton.Bind(IsVisibleProperty, new Binding("IsTransferLogEnabled"));
        EnvRevealLogsButton.Click += OnRevealTransferLogsClick;

        EnvSwitchCancelButton = Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            Content = CreateText("取消", 12),
        }, "EnvSwitchCancelButton");
        EnvSwitchCancelButton.Classes.Add("plain");
        EnvSwitchCancelButton.Classes.Add("linkSub");
        EnvSwitchCancelButton.Click += OnDismissEnvSwitchClick;

        EnvSwitchCard = Named(new Border
        {
            Width = 280,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 6 20 0 #33000000"),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    envTitle,
                    grayRow,
                    CreateEnvDivider(),
                    ec115Row,
                    CreateEnvDivider(),
                    intranetRow,
                    CreateEnvDivider(),
                    transferLogRow,
                    EnvRevealLogsButton,
                    EnvSwitchCancelButton,
                },
            },
        }, "EnvSwitchCard");
        BindResource(EnvSwitchCard, Border.BackgroundProperty, "X115.SurfaceElevated");

        EnvSwitchScrim = CreateScrim("EnvSwitchScrim", new Binding("IsEnvSwitchVisible"), EnvSwitchCard);
        EnvSwitchScrim.PointerPressed += OnEnvScrimPressed;

        Content = new Panel
        {
            Children =
            {
                mainGrid,
                ReturnToPreviousAccountButton,
                new TwoStepView(),
                AgreementPromptScrim,
                ErrorAlertScrim,
                LoginHistoryRemoveScrim,
                RebindConfirmScrim,
                EnvSwitchScrim,
            },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Creates a localized text block at the given size, with an optional style class.
    /// </summary>
    private static TextBlock CreateText(string text, double fontSize, string? styleClass = null)
    {
        var block = new TextBlock { FontSize = fontSize };
        // A null styleClass adds no class at all.
        if (styleClass != null)
            block.Classes.Add(styleClass);
        Localize(block, TextBlock.TextProperty, text);
        return block;
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        // TExtension is asked for its value against this exact object and property. The result may
        // be a binding or a plain value, so both cases are handled.
        var value = new TExtension(text).ProvideValue(new ValueTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable rather than a single lookup keeps the property
        // following later changes to that resource key.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Minimal service provider for ProvideValue. It answers only IProvideValueTarget, with itself,
    /// and returns null for every other service type.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
