using System;
using Avalonia.Controls;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;

namespace SecondScreen.Views;

public class VideoViewer : Window
{
    private VideoView videoView;
    private MediaPlayer mediaPlayer;
    private LibVLC vlcLib;
    internal VideoView Viewer;
    public VideoViewer()
    {
        this.InitializeComponent();
        // Must match the Name given to the VideoView in the XAML.
        videoView = this.Get<VideoView>("Viewer");
        vlcLib = new LibVLC();
        mediaPlayer = new MediaPlayer(vlcLib);
        videoView.MediaPlayer = mediaPlayer;

    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    public void LoadMedia(string path)
    {
        // The Media must come from the same LibVLC instance the player was built with. The
        // player keeps its own reference, so this one is released once it is set.
        using (var media = new Media(vlcLib, path, FromType.FromPath))
        {
            videoView.MediaPlayer.Media = media;
        }
    }
    
    public void Play()
    {
        // Calling Play while something is already playing does nothing.
        if (!videoView.MediaPlayer.IsPlaying)
        {
            videoView.MediaPlayer.Play();
        }
    }

    public void Stop()
    {
        // Stop only acts while something is playing.
        if (videoView.MediaPlayer.IsPlaying)
        {
            videoView.MediaPlayer.Stop();
        }
    }



    /// <summary>
    /// The player and the LibVLC instance hold native resources, which go with the window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        mediaPlayer.Dispose();
        vlcLib.Dispose();
    }

    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        Viewer = this.FindNameScope()?.Find<global::LibVLCSharp.Avalonia.VideoView>("Viewer");
    }
}
