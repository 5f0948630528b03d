using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls
{
    /// <summary>
    /// In-place editor for the members of a single <see cref="FolderViewModel"/>.
    /// </summary>
    public partial class FolderMembersView : UserControl
    {
        public FolderMembersView()
        {
            InitializeComponent();
        }

        // Horizontal row used as the items panel of the member list.
        private static readonly FuncTemplate<Panel?> MembersItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

        // Template for folder entries; its content is built elsewhere.
        private static readonly FuncDataTemplate<FolderViewModel> FolderItemTemplate =
            new FuncDataTemplate<FolderViewModel>((folder, scope) => BuildFolderItem());

        // Small avatar badge for one member: initials inside, name as tooltip.
        private static Control BuildMemberAvatar()
        {
            var initials = new TextBlock();
            // The path is resolved against the item's DataContext at runtime, so renaming the
            // member property leaves the badge empty without a compile error.
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

            var avatar = new Border { Child = initials };
            // Size and shape come from styles selecting the miniAvatar class; without it the badge
            // renders as an unstyled border.
            avatar.Classes.Add("miniAvatar");
            // The tooltip sits on the border rather than the text, so hovering anywhere on the
            // badge shows the name.
            avatar.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
            return avatar;
        }
    }
}
