/*
 * Builds the whole window content as a WPF element tree in code and returns its root grid, which
 * stacks five sections: a title bar, group and risk setup, an action bar, the follower account
 * list and an activity log. Controls that other members of the partial class need later are stored
 * in its fields as they are created, while labels and containers stay local variables. Click and
 * text-change handlers are wired here to class methods such as StartCopier, StopCopier,
 * AcceptRiskConfiguration and RenderFollowerRows. Those control fields hold nothing from this
 * method until BuildUi has run.
 */
#region Using declarations
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class FTCopyRiskManagerWindow : NTWindow
    {
        /// <summary>
        /// Each call creates a fresh tree and new brushes, and overwrites every control field with
        /// the newly made controls. Only the returned root holds the controls those fields point
        /// to. Nothing in this method attaches the tree to the window; the caller decides where it
        /// goes.
        /// </summary>
        private UIElement BuildUi()
        {
            // Palette reused by every section below, with the same brush objects shared by many
            // controls within one call. cardBg is the library's shared white brush, while the
            // others are new brushes built from RGB byte values.
            SolidColorBrush bg = new SolidColorBrush(Color.FromRgb(244, 247, 252));
            SolidColorBrush cardBg = Brushes.White;
            SolidColorBrush dark = new SolidColorBrush(Color.FromRgb(15, 25, 57));
            SolidColorBrush darkText = new SolidColorBrush(Color.FromRgb(24, 35, 58));
            SolidColorBrush muted = new SolidColorBrush(Color.FromRgb(86, 104, 136));
            SolidColorBrush border = new SolidColorBrush(Color.FromRgb(211, 221, 238));
            SolidColorBrush red = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            SolidColorBrush blue = new SolidColorBrush(Color.FromRgb(38, 99, 235));

            // Rows 0 to 3 are sized to their content and row 4 takes a star share. The log section
            // in the last row therefore absorbs whatever height is left after the other sections.
            // The 16 px margin insets the whole layout from the window edge.
            Grid root = new Grid { Margin = new Thickness(16), Background = bg };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Title card. Its 12 px bottom margin, repeated on every later card except the log,
            // gives the vertical gap between sections.
            Border top = new Border
            {
                Background = cardBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Column 0 is star-sized and column 1 is auto-sized. The title block takes the free
            // width, and the global actions are pushed against the right edge at their natural
            // width.
            Grid topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // CreateFatLogo supplies the badge content. The badge puts it on the dark brush, with
            // a 14 px gap before the title texts.
            Border logoBadge = new Border
            {
                Background = dark,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 0, 14, 0),
                Child = CreateFatLogo()
            };
            StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = "FT-Copy&RiskManager", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = dark });
            titles.Children.Add(new TextBlock { Text = "Copy & Risk Manager · Entry por PositionUpdate · Gestión por follower", FontSize = 12, Foreground = muted, Margin = new Thickness(0, 3, 0, 0) });
            titleStack.Children.Add(logoBadge);
            titleStack.Children.Add(titles);

            StackPanel globalActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Kept in a field rather than a local variable, so members outside this method can
            // reach the button after the tree is built.
            newGroupButton = new Button
            {
                Content = "+ NUEVO GRUPO",
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 10, 0),
                Background = dark,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0)
            };
            // The handler opens a further, separate instance of this window instead of changing
            // this one. Each instance has its own control fields, so values such as the group name
            // or master selection belong to the window they were entered in.
            newGroupButton.Click += delegate
            {
                new FTCopyRiskManagerWindow().Show();
            };

            // The state label and its badge start as "DESACTIVADO" on the red brush. This matches
            // the stop button starting disabled and the status text starting as "Estado: DETENIDO"
            // further down. Both are kept in fields so other members can change them after the
            // tree is built.
            copierStateText = new TextBlock
            {
                Text = "DESACTIVADO",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            copierStateBadge = new Border
            {
                Background = red,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 8, 14, 8),
                Child = copierStateText
            };

            globalActions.Children.Add(newGroupButton);
            globalActions.Children.Add(copierStateBadge);
            // Placement comes from the Grid.Column attached property, not from the order of
            // Children.Add calls. Adding the two panels in the other order would give the same
            // layout.
            Grid.SetColumn(titleStack, 0);
            Grid.SetColumn(globalActions, 1);
            topGrid.Children.Add(titleStack);
            topGrid.Children.Add(globalActions);
            top.Child = topGrid;
            Grid.SetRow(top, 0);
            root.Children.Add(top);

            // Setup card. Its grid uses row 0 for three equal input columns and row 1 for the risk
            // panel, which spans all three columns.
            Border setup = new Border
            {
                Background = cardBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid setupGrid = new Grid();
            setupGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            setupGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            setupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            setupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            setupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The right margin here, the margins on both sides of the middle stack and the left
            // margin on the last stack leave a 20 px gap between neighbouring fields, while the
            // outer edges stay flush. With three star columns of weight 1, each field gets a third
            // of the inner width. For example, an inner width of 900 px gives 300 px per column,
            // margins included.
            StackPanel groupStack = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            groupStack.Children.Add(new TextBlock { Text = "GRUPO", FontWeight = FontWeights.Bold, Foreground = muted });
            // The group name box starts with the default text "Grupo 1", so it is not empty when
            // the window first appears.
            groupNameBox = new TextBox
            {
                Text = "Grupo 1",
                MinHeight = 30,
                Margin = new Thickness(0, 5, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.White,
                Foreground = darkText,
                BorderBrush = border
            };
            groupStack.Children.Add(groupNameBox);

            StackPanel instrumentStack = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
            instrumentStack.Children.Add(new TextBlock { Text = "INSTRUMENTO / ETIQUETA", FontWeight = FontWeights.Bold, Foreground = muted });
            // The instrument label starts empty. Its tooltip only shows sample values and sets no
            // default.
            instrumentLabelBox = new TextBox
            {
                Text = "",
                MinHeight = 30,
                Margin = new Thickness(0, 5, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.White,
                Foreground = darkText,
                BorderBrush = border,
                ToolTip = "Ejemplo: MNQ, MES, MGC, ORO, NASDAQ"
            };
            instrumentStack.Children.Add(instrumentLabelBox);

            StackPanel masterStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            masterStack.Children.Add(new TextBlock { Text = "MASTER", FontWeight = FontWeights.Bold, Foreground = muted });
            // No items are added to the master combo here, so it has no selection when the tree is
            // first built.
            masterCombo = new ComboBox { Margin = new Thickness(0, 5, 0, 0), MinHeight = 30, Background = Brushes.White, Foreground = darkText };
            masterStack.Children.Add(masterCombo);

            Grid.SetColumn(groupStack, 0);
            Grid.SetColumn(instrumentStack, 1);
            Grid.SetColumn(masterStack, 2);
            setupGrid.Children.Add(groupStack);
            setupGrid.Children.Add(instrumentStack);
            setupGrid.Children.Add(masterStack);

            // The risk panel uses its own light red fill and a 2 px red border instead of the
            // shared palette, which sets it apart from the plain white cards around it.
            Border riskHeader = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 14, 0, 0)
            };
            // Column 1 is the only star column. The explanatory text gets the space left after the
            // checkbox, reset selector, accept button and lock status take their natural widths,
            // so on a narrow window that text column shrinks first.
            Grid riskGrid = new Grid();
            riskGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            riskGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            riskGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            riskGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            riskGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Starts unchecked, so per-account risk management is off until the user ticks it.
            riskEnabledCheck = new CheckBox
            {
                Content = "1. ACTIVAR RISK MANAGER POR CUENTA",
                IsChecked = false,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27)),
                VerticalAlignment = VerticalAlignment.Center
            };
            TextBlock independent = new TextBlock
            {
                Text = "RISK INDEPENDIENTE · una vez ACEPTADO permanece activo hasta finalizar el período",
                FontSize = 11,
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0)
            };
            StackPanel resetStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            resetStack.Children.Add(new TextBlock { Text = "RESET", FontWeight = FontWeights.Bold, Foreground = muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // The three entries are plain strings added in a fixed order, so positions 0, 1 and 2
            // stand for the 4, 8 and 20 hour texts. SelectedIndex is set to 0 after the items are
            // added, so the combo shows "Cada 4 hs" instead of an empty selection.
            riskResetModeCombo = new ComboBox { Width = 118, MinHeight = 26, ToolTip = "Bloqueo mínimo del Risk Manager desde el momento de activación. No puede reducirse mientras esté activo." };
            riskResetModeCombo.Items.Add("Cada 4 hs");
            riskResetModeCombo.Items.Add("Cada 8 hs");
            riskResetModeCombo.Items.Add("Cada 20 hs");
            riskResetModeCombo.SelectedIndex = 0;
            resetStack.Children.Add(riskResetModeCombo);
            // MinWidth 245 and MinHeight 50 make this the largest control in the risk panel. Its
            // click handler does nothing but call AcceptRiskConfiguration, which does all the
            // work.
            acceptRiskButton = new Button
            {
                Content = "ACTIVAR Y BLOQUEAR RISK",
                MinWidth = 245,
                MinHeight = 50,
                Padding = new Thickness(20, 10, 20, 10),
                Margin = new Thickness(12, 0, 12, 0),
                Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                BorderThickness = new Thickness(0),
                ToolTip = "Una vez aceptado, el Risk Manager permanece activo durante el período elegido aunque apagues el Copier o reinicies NinjaTrader."
            };
            acceptRiskButton.Click += delegate { AcceptRiskConfiguration(); };
            // The lock status starts as "CONFIGURABLE" in the muted brush. It is kept in a field
            // so its text can be changed later.
            riskLockStatusText = new TextBlock { Text = "CONFIGURABLE", FontWeight = FontWeights.Bold, Foreground = muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

            Grid.SetColumn(riskEnabledCheck, 0);
            Grid.SetColumn(independent, 1);
            Grid.SetColumn(resetStack, 2);
            Grid.SetColumn(acceptRiskButton, 3);
            Grid.SetColumn(riskLockStatusText, 4);
            riskGrid.Children.Add(riskEnabledCheck);
            riskGrid.Children.Add(independent);
            riskGrid.Children.Add(resetStack);
            riskGrid.Children.Add(acceptRiskButton);
            riskGrid.Children.Add(riskLockStatusText);
            riskHeader.Child = riskGrid;
            // Row 1 with a column span of 3 stretches the risk panel under all three setup fields.
            // Without the span it would sit in column 0 only and get a third of the width.
            Grid.SetRow(riskHeader, 1);
            Grid.SetColumnSpan(riskHeader, 3);
            setupGrid.Children.Add(riskHeader);

            setup.Child = setupGrid;
            Grid.SetRow(setup, 1);
            root.Children.Add(setup);


            // The followers card is placed in root row 3 further down, while the actions card,
            // created after it, goes to row 2. On screen the action bar therefore sits above the
            // follower list, even though the list is built first.
            Border followersBorder = new Border
            {
                Background = cardBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12)
            };
            StackPanel followersPanel = new StackPanel();

            // Header line of the follower card. The title takes the star column and the filter box
            // gets a fixed 280 px column at the right.
            Grid followersHeaderGrid = new Grid();
            followersHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            followersHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            TextBlock followersTitle = new TextBlock
            {
                Text = "FOLLOWERS · CUENTAS CONECTADAS",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = darkText,
                VerticalAlignment = VerticalAlignment.Center
            };
            filterBox = new TextBox
            {
                MinHeight = 28,
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.White,
                Foreground = darkText,
                BorderBrush = border,
                ToolTip = "Filtrar cuentas por nombre"
            };
            // RenderFollowerRows runs on every text change, so each typed or deleted character
            // triggers it, not only the end of an edit.
            filterBox.TextChanged += delegate { RenderFollowerRows(); };
            Grid.SetColumn(followersTitle, 0);
            Grid.SetColumn(filterBox, 1);
            followersHeaderGrid.Children.Add(followersTitle);
            followersHeaderGrid.Children.Add(filterBox);
            followersPanel.Children.Add(followersHeaderGrid);

            // The account column is the only star column. The seven fixed columns add up to 50 +
            // 72 + 190 + 108 + 108 + 90 + 130 = 748 px, and the 2 px side margins add 4 px more.
            // In a 1000 px wide header, for example, "CUENTA" gets 248 px. A row layout meant to
            // line up under these labels needs the same widths.
            Grid headerGrid = new Grid { Margin = new Thickness(2, 12, 2, 5) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            TextBlock hOn = new TextBlock { Text = "ON", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hAcc = new TextBlock { Text = "CUENTA", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hMult = new TextBlock { Text = "MULT.", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hMode = new TextBlock { Text = "GESTIÓN", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hLoss = new TextBlock { Text = "PÉRD. DÍA $", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hFloat = new TextBlock { Text = "FLOAT $", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hMax = new TextBlock { Text = "MAX CTOS.", FontWeight = FontWeights.Bold, Foreground = muted };
            TextBlock hState = new TextBlock { Text = "ESTADO", FontWeight = FontWeights.Bold, Foreground = muted };
            // Headers take columns 0 to 7 in the same order as the column definitions above.
            Grid.SetColumn(hOn, 0);
            Grid.SetColumn(hAcc, 1);
            Grid.SetColumn(hMult, 2);
            Grid.SetColumn(hMode, 3);
            Grid.SetColumn(hLoss, 4);
            Grid.SetColumn(hFloat, 5);
            Grid.SetColumn(hMax, 6);
            Grid.SetColumn(hState, 7);
            headerGrid.Children.Add(hOn);
            headerGrid.Children.Add(hAcc);
            headerGrid.Children.Add(hMult);
            headerGrid.Children.Add(hMode);
            headerGrid.Children.Add(hLoss);
            headerGrid.Children.Add(hFloat);
            headerGrid.Children.Add(hMax);
            headerGrid.Children.Add(hState);
            followersPanel.Children.Add(headerGrid);

            // The row panel is created empty and kept in a field for other code to fill.
            // Horizontal scrolling is disabled, so the content is measured at the viewer's own
            // width instead of scrolling sideways. The vertical bar appears only once the rows
            // outgrow the height, which is held between 210 and 300 px.
            followerRowsPanel = new StackPanel();
            followersScroll = new ScrollViewer
            {
                Content = followerRowsPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MinHeight = 210,
                MaxHeight = 300
            };
            followersPanel.Children.Add(followersScroll);
            followersBorder.Child = followersPanel;
            Grid.SetRow(followersBorder, 3);
            root.Children.Add(followersBorder);

            Border actionsBorder = new Border
            {
                Background = cardBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Three auto columns fit the buttons to their content, and the last, star column takes
            // the rest of the bar for the status text.
            Grid actionsGrid = new Grid();
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The refresh button uses the pale blue fill with dark text and a border, unlike the
            // solid start and stop buttons beside it.
            refreshButton = new Button
            {
                Content = "ACTUALIZAR CUENTAS",
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Background = new SolidColorBrush(Color.FromRgb(234, 241, 252)),
                Foreground = dark,
                FontWeight = FontWeights.Bold,
                BorderBrush = border
            };
            startButton = new Button
            {
                Content = "ACTIVAR COPIER",
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(16, 8, 16, 8),
                Background = blue,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0)
            };
            // The stop button starts disabled, so when the tree is built only the start action can
            // be clicked.
            stopButton = new Button
            {
                Content = "DESACTIVAR",
                Margin = new Thickness(0, 0, 12, 0),
                Padding = new Thickness(16, 8, 16, 8),
                Background = red,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                IsEnabled = false
            };
            // The status text sits in the star column, and right alignment puts it at the far
            // right end of the bar.
            statusText = new TextBlock
            {
                Text = "Estado: DETENIDO",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold,
                Foreground = muted,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Stop passes a fixed reason string, which sets apart a user stop from stops requested
            // elsewhere with other reasons.
            // A window that views another group's locks reads the risk file again first, so the
            // accounts released by that group's reset are freed here too.
            refreshButton.Click += delegate { if (externalRiskView) LoadExternalBlockedAccountsOnly(); RefreshAccounts(); };
            // The start and stop handlers hold no logic of their own; all the work happens in
            // StartCopier and StopCopier.
            startButton.Click += delegate { StartCopier(); };
            stopButton.Click += delegate { StopCopier("Detenido por usuario"); };

            Grid.SetColumn(refreshButton, 0);
            Grid.SetColumn(startButton, 1);
            Grid.SetColumn(stopButton, 2);
            Grid.SetColumn(statusText, 3);
            actionsGrid.Children.Add(refreshButton);
            actionsGrid.Children.Add(startButton);
            actionsGrid.Children.Add(stopButton);
            actionsGrid.Children.Add(statusText);
            actionsBorder.Child = actionsGrid;
            // The action bar goes in root row 2, between the setup card and the follower list,
            // whatever order the cards are added in.
            Grid.SetRow(actionsBorder, 2);
            root.Children.Add(actionsBorder);

            // The log card has no bottom margin because it is the last section.
            Border logBorder = new Border
            {
                Background = cardBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10)
            };
            // The title row is auto-sized and the second row is star-sized. The text box therefore
            // fills the log card, which itself fills the star row of the root grid.
            Grid logGrid = new Grid();
            logGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            logGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            TextBlock logTitle = new TextBlock { Text = "ACTIVIDAD / DIAGNÓSTICO", FontWeight = FontWeights.Bold, Foreground = muted, Margin = new Thickness(2, 0, 0, 6) };
            // The log box is read-only but accepts line breaks, so it can hold many entries while
            // the user cannot edit them. NoWrap with an automatic horizontal scrollbar keeps each
            // entry on one line and scrolls sideways for long entries. Consolas gives every
            // character the same width.
            logBox = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Foreground = darkText,
                BorderBrush = border,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11
            };
            Grid.SetRow(logTitle, 0);
            Grid.SetRow(logBox, 1);
            logGrid.Children.Add(logTitle);
            logGrid.Children.Add(logBox);
            logBorder.Child = logGrid;
            // Root row 4 is the only star row, so the log gets all the height not used by the four
            // sections above it.
            Grid.SetRow(logBorder, 4);
            root.Children.Add(logBorder);

            // Only the root grid is returned. Every other control reaches the rest of the class
            // either through the fields set above or through this tree.
            return root;
        }
    }
}
