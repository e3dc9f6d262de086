namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// Every dimension and typography value of the login window.
/// </summary>
public static class LoginMetrics
{
    /// <summary>Login window width.</summary>
    public const double WindowWidth = 460;
    /// <summary>(see WindowWidth).</summary>
    public const double WindowHeight = 560;
    /// <summary>mainStack.edgeInsets: left/right.</summary>
    public const double HorizontalPadding = 40;
    /// <summary>Logo icon size.</summary>
    public const double HeaderLogoSize = 40;
    /// <summary>titleRow spacing.</summary>
    public const double HeaderSpacing = 10;
    /// <summary>title font size.</summary>
    public const double HeaderTitleFontSize = 20;
    /// <summary>Title letter spacing.</summary>
    public const double HeaderTitleLetterSpacing = 1;
    /// <summary>
    /// Header spacing above and below the logo and title row.
    /// </summary>
    public const double HeaderTopMargin = 16;
    public const double HeaderBottomMargin = 22;
    /// <summary>Taps on the title that switch the environment.</summary>
    public const int EnvSwitchTapCount = 5; // envSwitchTapCount
    /// <summary>
    /// Gap between login method tabs.
    /// </summary>
    public const double TabSpacing = 28;
    public const double TabBarBottomMargin = 24;
    public const double TabFontSize = 15;
    /// <summary>
    /// The tab text margins of 4 and 10 leave the 3 indicator room below the text.
    /// </summary>
    public const double TabTextTopMargin = 4;
    public const double TabTextBottomMargin = 10;
    /// <summary>Active tab indicator.</summary>
    public const double TabIndicatorWidth = 24;
    /// <summary>
    /// The indicator is 24 by 3, with a 2 radius that almost fully rounds its ends.
    /// </summary>
    public const double TabIndicatorHeight = 3;
    public const double TabIndicatorCornerRadius = 2;
    /// <summary>
    /// The 158 QR image in the 180 box leaves an 11 margin on each side.
    /// </summary>
    public const double QrBoxSize = 180;
    /// <summary>qrImageView 158pt</summary>
    public const double QrImageSize = 158; // qrImageSize
    /// <summary>qrCenterLogo 32 + white 4pt padding circle.</summary>
    public const double QrCenterLogoSize = 32; // qrCenterLogoSize
    /// <summary>
    /// The logo plus padding on both sides spans 32 + 2*4 = 40 at the QR center.
    /// </summary>
    public const double QrCenterLogoPadding = 4; // qrCenterLogoPadding
    /// <summary>
    /// Corner radius of the centre logo.
    /// </summary>
    public const double QrCenterLogoCornerRadius = 8; // qrCenterLogoCornerRadius
    /// <summary>
    /// The box radius of 12 is larger than the logo radius of 8.
    /// </summary>
    public const double QrBoxCornerRadius = 12;
    /// <summary>QR box border.</summary>
    public const double QrBoxBorderThickness = 1;
    /// <summary>
    /// Spacing and font size of the status text on the QR veil.
    /// </summary>
    public const double QrMaskSpacing = 10;
    public const double QrMaskFontSize = 13;
    /// <summary>Opacity of the white veil over the QR code.</summary>
    public const double QrMaskOpacity = 0.94; // qrMaskOpacity
    /// <summary>scanned check seal 36pt.</summary>
    public const double QrScannedIconSize = 36; // qrScannedIconSize
    /// <summary>expired/used refresh glyph 30pt.</summary>
    public const double QrExpiredIconSize = 30; // qrExpiredIconSize
    /// <summary>failed fallback glyph 22pt.</summary>
    public const double QrFailedIconSize = 22; // qrFailedIconSize
    /// <summary>
    /// Tip text below the QR box.
    /// </summary>
    public const double QrTipFontSize = 13;
    /// <summary>
    /// Space between the QR box and the tip text.
    /// </summary>
    public const double QrTipTopMargin = 16;
    /// <summary>refresh label 12pt.</summary>
    public const double QrRefreshFontSize = 12; // qrRefreshFontSize
    /// <summary>refresh glyph 11pt.</summary>
    public const double QrRefreshIconSize = 11; // qrRefreshIconSize
    /// <summary>
    /// Gap between the tip text and the refresh link.
    /// </summary>
    public const double QrRefreshTopMargin = 8;
    /// <summary>
    /// The same height is used for the email, password and SMS-code fields.
    /// </summary>
    public const double FieldHeight = 44;
    /// <summary>
    /// Vertical gap between stacked fields.
    /// </summary>
    public const double FieldSpacing = 10;
    /// <summary>
    /// Font size of the field input text.
    /// </summary>
    public const double FieldFontSize = 14;
    /// <summary>Bottom accent rule.</summary>
    public const double FieldUnderlineThickness = 1;
    /// <summary>leading glyph 18pt (envelope / lock-fill).</summary>
    public const double FieldLeadingIconSize = 18; // fieldLeadingIconSize
    /// <summary>password show/hide eye 14pt.</summary>
    public const double FieldEyeIconSize = 14; // fieldEyeIconSize
    /// <summary>SMS "get code" action font size.</summary>
    public const double FieldTrailingActionFontSize = 13; // fieldTrailingActionFontSize
    /// <summary>
    /// Gap above the first field.
    /// </summary>
    public const double FieldStackTopMargin = 6;
    /// <summary>Checkbox square size.</summary>
    public const double CheckboxSize = 15;
    /// <summary>
    /// A 4 radius on the 15 checkbox.
    /// </summary>
    public const double CheckboxCornerRadius = 4;
    /// <summary>Unchecked border thickness.</summary>
    public const double CheckboxBorderThickness = 1.5; // checkboxBorderThickness
    /// <summary>
    /// Spacing inside and between the checkbox options.
    /// </summary>
    public const double CheckOptionSpacing = 6;
    public const double CheckOptionFontSize = 12;
    public const double CheckOptionRowSpacing = 18;
    public const double CheckOptionRowTopMargin = 14;
    /// <summary>
    /// The 21 corner radius is half the 42 height, which makes a fully rounded pill.
    /// </summary>
    public const double PrimaryButtonHeight = 42;
    public const double PrimaryButtonCornerRadius = 21;
    public const double PrimaryButtonFontSize = 15;
    public const double PrimaryButtonTopMargin = 22;
    /// <summary>
    /// Sheets get 2 more top margin than the main form.
    /// </summary>
    public const double SheetPrimaryButtonTopMargin = 24;
    /// <summary>
    /// Register link below the primary button.
    /// </summary>
    public const double RegisterEntryFontSize = 13;
    public const double RegisterEntryTopMargin = 14;
    /// <summary>
    /// Spacing in the country-code entry before the phone field.
    /// </summary>
    public const double CountryEntrySpacing = 4; // countryEntrySpacing
    public const double CountryEntryFontSize = 14;
    /// <summary>
    /// Size of the dropdown arrow.
    /// </summary>
    public const double CountryEntryArrowSize = 12;
    /// <summary>vertical divider 1pt x 16pt, 6pt from the left edge.</summary>
    public const double CountryEntryDividerWidth = 1;
    /// <summary>
    /// Divider height of 16 next to the 14 country text.
    /// </summary>
    public const double CountryEntryDividerHeight = 16;
    public const double CountryEntryDividerLeftMargin = 6; // countryEntryDividerLeftMargin
    /// <summary>
    /// Spacing for the third-party login section.
    /// </summary>
    public const double ThirdPartySectionSpacing = 14;
    public const double ThirdPartyDividerSpacing = 12;
    public const double ThirdPartyLabelFontSize = 12;
    /// <summary>
    /// Thickness of the "or" divider lines.
    /// </summary>
    public const double ThirdPartyDividerThickness = 1;
    /// <summary>Spacing between third-party channel buttons.</summary>
    public const double ThirdPartyChannelSpacing = 28;
    /// <summary>
    /// Icon size of each third-party channel.
    /// </summary>
    public const double ThirdPartyChannelIconSize = 36; // thirdPartyChannelIconSize
    /// <summary>
    /// Gap between the agreement checkbox and its text.
    /// </summary>
    public const double AgreementSpacing = 6;
    /// <summary>Agreement checkbox 13pt square.</summary>
    public const double AgreementCheckboxSize = 13; // agreementCheckboxSize
    /// <summary>
    /// The agreement text is 11, smaller than the option text at 12.
    /// </summary>
    public const double AgreementFontSize = 11;
    /// <summary>
    /// Margins above and below the agreement row.
    /// </summary>
    public const double AgreementTopMargin = 14;
    public const double AgreementBottomMargin = 12;
    /// <summary>promptCard 320.</summary>
    public const double PromptWidth = 320;
    /// <summary>
    /// Radius, fonts and spacing of the prompt card.
    /// </summary>
    public const double PromptCornerRadius = 16;
    public const double PromptTitleFontSize = 16;
    public const double PromptBodyFontSize = 13;
    public const double PromptBodyLineSpacing = 6;
    /// <summary>
    /// Prompt buttons use the same 42 height as the primary button, but with a 10 radius.
    /// </summary>
    public const double PromptButtonHeight = 42;
    public const double PromptButtonCornerRadius = 10;
    public const double PromptButtonFontSize = 14;
    public const double PromptButtonSpacing = 12;
    /// <summary>
    /// Opacity of the dim layer behind prompts and sheets.
    /// </summary>
    public const double ScrimOpacity = 0.35;
    /// <summary>
    /// The two-step sheet is 360 wide; 28 padding on each side leaves 304 for content.
    /// </summary>
    public const double TwoStepWidth = 360;
    public const double TwoStepPadding = 28;
    /// <summary>
    /// Icon circle at the top of sheets.
    /// </summary>
    public const double SheetIconCircleSize = 56;
    /// <summary>Circle background uses the same accent color at 10% opacity.</summary>
    public const double SheetIconCircleOpacity = 0.1; // sheetIconCircleOpacity
    /// <summary>
    /// A 26 glyph in the 56 circle.
    /// </summary>
    public const double SheetIconSize = 26;
    /// <summary>
    /// The register sheet uses a 24 glyph.
    /// </summary>
    public const double RegisterIconSize = 24;
    /// <summary>
    /// Spacing for the sheet icon, title and subtitle.
    /// </summary>
    public const double SheetIconBottomMargin = 14;
    public const double SheetTitleFontSize = 18;
    public const double SheetSubtitleFontSize = 13;
    public const double SheetSubtitleBottomMargin = 22;
    /// <summary>
    /// Top margins of the register and bind-mobile forms.
    /// </summary>
    public const double RegisterTopMargin = 20;
    public const double BindMobileTopMargin = 4; // bindMobileTopMargin
    // Country picker window used during registration.
    public const double CountryPickerWidth = 720;
    /// <summary>
    /// Country picker window size and inner padding.
    /// </summary>
    public const double CountryPickerHeight = 620;
    /// <summary>
    /// 720 minus 2*20 padding leaves 680; five columns with four 10 gaps make each card 128 wide.
    /// </summary>
    public const double CountryPickerPadding = 20;
    public const double CountryPickerTitleFontSize = 16;
    /// <summary>
    /// Height and radius of the search box.
    /// </summary>
    public const double CountryPickerSearchHeight = 36;
    public const double CountryPickerSearchCornerRadius = 10;
    /// <summary>
    /// Height and radius of each country card.
    /// </summary>
    public const double CountryCardHeight = 48;
    public const double CountryCardCornerRadius = 10;
    /// <summary>Country picker uses five cards per row.</summary>
    public const int CountryCardColumns = 5; // countryCardColumns
    /// <summary>
    /// Gap between cards, in both directions.
    /// </summary>
    public const double CountryCardSpacing = 10;
    /// <summary>
    /// Size of the confirm button.
    /// </summary>
    public const double CountryConfirmButtonHeight = 34;
    public const double CountryConfirmButtonCornerRadius = 8;
    /// <summary>geetest v3 captcha popup window size.</summary>
    public const double CaptchaWidth = 360;
    /// <summary>
    /// The window is sized for the captcha popup.
    /// </summary>
    public const double CaptchaHeight = 460;
}
