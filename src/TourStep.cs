/*
 * A data record for one tour step: a lazily resolved target control, a mascot, a mood, a title and
 * text.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PacaScale {
  internal class TourStep {
    public Func<Control> Target;
    public String Mascot;
    public Mood Mood = Mood.Wave;
    public String Title, Text;
    public TourStep(Func<Control> target, String mascot, Mood mood, String title, String text) {
      Target = target; Mascot = mascot; Mood = mood; Title = title; Text = text;
    }
  }
}
