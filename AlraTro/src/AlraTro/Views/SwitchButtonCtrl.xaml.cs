/*
 * A two-state toggle switch whose on/off value lives in m_switchstate. The value is set from code
 * through SetCurState or flipped when the left button is released, and it is read back through
 * GetCurState. The "on" look shows the filled rct_bkg rectangle and hides bd_btn. The "off" look
 * does the reverse, showing the bordered bd_btn. The mouse handlers redraw whichever look matches
 * the current state, changing only its opacity and, while pressed, its colors. UISwitch then swaps
 * the visible label and slides the knob rct_switch along Canvas.Left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AlraTro.Views
{
    /// <summary>
    /// SwitchButtonCtrl.xaml 的交互逻辑
    /// </summary>
    public partial class SwitchButtonCtrl : UserControl
    {

        /// <summary>
        /// Pressed-look colors are opaque gray (0x66 on each channel) for the background rectangle
        /// and opaque white for the knob. They are applied only between press and release.
        /// </summary>
        private Color MouseClick_Color = Color.FromArgb(0xFF, 0x66, 0x66, 0x66);
        private Color MouseClick_Elp_Color = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
        /// <summary>
        /// The "on" state uses a white knob over a blue (0x0078D7) track. The "off" state uses
        /// black for both the border and the knob, over a white background.
        /// </summary>
        private Color SwitchOn_elp_Color = Color.FromArgb(0XFF, 0XFF, 0XFF, 0XFF);
        private Color SwitchOn_Leave_Color = Color.FromArgb(0XFF, 0X00, 0X78, 0XD7);
        private Color SwitchOff_On_Color = Color.FromArgb(0XFF, 0X00, 0X00, 0X00);
        private Color SwitchOff_Leave_Color = Color.FromArgb(0XFF, 0X00, 0X00, 0X00);

        public SwitchButtonCtrl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 切换UI效果
        /// </summary>
        void UISwitch(bool iflag)
        {
            tb_close.Visibility = Visibility.Collapsed;
            tb_open.Visibility = Visibility.Collapsed;
            if (iflag)
            {
                tb_open.Visibility = Visibility.Visible;
                Storyboard sb = new Storyboard();
                // The target and property set on the storyboard are inherited by its child
                // animation, so the DoubleAnimation needs none of its own.
                Storyboard.SetTarget(sb, rct_switch);
                Storyboard.SetTargetProperty(sb, new PropertyPath("(Canvas.Left)"));
                DoubleAnimation doubleAnimation1 = new DoubleAnimation();
                doubleAnimation1.From = 0;
                doubleAnimation1.To = 23;
                doubleAnimation1.Duration = TimeSpan.FromSeconds(0.1);
                sb.Children.Add(doubleAnimation1);
                sb.Begin();
            }
            else
            {
                tb_close.Visibility = Visibility.Visible;
                Storyboard sb = new Storyboard();
                Storyboard.SetTarget(sb, rct_switch);
                Storyboard.SetTargetProperty(sb, new PropertyPath("(Canvas.Left)"));
                DoubleAnimation doubleAnimation1 = new DoubleAnimation();
                doubleAnimation1.From = 23;
                doubleAnimation1.To = 0;
                doubleAnimation1.Duration = TimeSpan.FromSeconds(0.1);
                sb.Children.Add(doubleAnimation1);
                sb.Begin();
            }
        }

        /// <summary>
        /// The only record of the switch value, which starts off. Every handler rebuilds the
        /// visuals from it rather than from the current look.
        /// </summary>
        private bool m_switchstate = false;

        public bool GetCurState()
        {
            return m_switchstate;
        }
        
        /// <summary>
        /// Stores the flag before repainting, because the branch below reads the field. The look
        /// matches MouseLeave: full track opacity when on, 0.8 button opacity when off. The slide
        /// animation replays even if flag equals the current state.
        /// </summary>
        public void SetCurState(bool flag)
        {
            m_switchstate = flag;

            UISwitch(flag);

            if (m_switchstate)
            {
                rct_bkg.Fill = new SolidColorBrush(SwitchOn_Leave_Color);
                rct_bkg.Visibility = Visibility.Visible;
                bd_btn.Visibility = Visibility.Collapsed;
                rct_switch.Fill = new SolidColorBrush(SwitchOn_elp_Color);
                rct_bkg.Opacity = 1;
            }
            else
            {
                rct_bkg.Visibility = Visibility.Collapsed;
                bd_btn.Visibility = Visibility.Visible;
                bd_btn.BorderBrush = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Background = new SolidColorBrush(SwitchOn_elp_Color);
                rct_switch.Fill = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Opacity = 0.8;
            }

        }

        /// <summary>
        /// On hover, the "on" state dims the track to 0.8 opacity and the "off" state raises the
        /// bordered button to full opacity. Each branch repaints the whole look, so hovering also
        /// clears a pressed look left by a press without a release.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_switchstate)
            {
                rct_bkg.Fill = new SolidColorBrush(SwitchOn_Leave_Color);
                rct_bkg.Visibility = Visibility.Visible;
                bd_btn.Visibility = Visibility.Collapsed;
                rct_switch.Fill = new SolidColorBrush(SwitchOn_elp_Color);
                rct_bkg.Opacity = 0.8;
            }
            else
            {
                rct_bkg.Visibility = Visibility.Collapsed;
                bd_btn.Visibility = Visibility.Visible;
                bd_btn.BorderBrush = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Background = new SolidColorBrush(SwitchOn_elp_Color);
                rct_switch.Fill = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Opacity = 1f;
            }
        }

        /// <summary>
        /// Restores the resting look, which is the reverse of the MouseEnter opacities.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_switchstate)
            {
                rct_bkg.Fill = new SolidColorBrush(SwitchOn_Leave_Color);
                rct_bkg.Visibility = Visibility.Visible;
                bd_btn.Visibility = Visibility.Collapsed;
                rct_switch.Fill = new SolidColorBrush(SwitchOn_elp_Color);
                rct_bkg.Opacity = 1;
            }
            else
            {
                rct_bkg.Visibility = Visibility.Collapsed;
                bd_btn.Visibility = Visibility.Visible;
                bd_btn.BorderBrush = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Background = new SolidColorBrush(SwitchOn_elp_Color);
                rct_switch.Fill = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Opacity = 0.8;
            }
        }

        /// <summary>
        /// The pressed look is the same for both states: a gray filled rectangle with a white knob,
        /// with the bordered button hidden. The state itself changes only on release.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            rct_bkg.Fill = new SolidColorBrush(MouseClick_Color);
            rct_bkg.Visibility = Visibility.Visible;
            bd_btn.Visibility = Visibility.Collapsed;
            rct_switch.Fill = new SolidColorBrush(MouseClick_Elp_Color);
        }

        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The toggle happens on release, not press. The opacities equal MouseEnter's because
            // the pointer is still over the control. UISwitch runs last to swap the label and
            // start the slide.
            m_switchstate = !m_switchstate;
            if (m_switchstate)
            {
                rct_bkg.Fill = new SolidColorBrush(SwitchOn_Leave_Color);
                rct_bkg.Visibility = Visibility.Visible;
                bd_btn.Visibility = Visibility.Collapsed;
                rct_switch.Fill = new SolidColorBrush(SwitchOn_elp_Color);
                rct_bkg.Opacity = 0.8;
            }
            else
            {
                rct_bkg.Visibility = Visibility.Collapsed;
                bd_btn.Visibility = Visibility.Visible;
                bd_btn.BorderBrush = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Background = new SolidColorBrush(SwitchOn_elp_Color);
                rct_switch.Fill = new SolidColorBrush(SwitchOff_Leave_Color);
                bd_btn.Opacity = 1f;
            }
            UISwitch(m_switchstate);
        }
    }
}
