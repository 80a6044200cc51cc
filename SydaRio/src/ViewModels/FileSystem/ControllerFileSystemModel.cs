/*
 * Builds the directory roots for a connected controller: simple-serial controllers get none,
 * PFC-series controllers get one "/" root, and others get A:\ plus S:\ only when the controller
 * reports S:\ exists.
 */
using SydaRio.Communication;

namespace SydaRio.ViewModels.FileSystem
{
  public class ControllerFileSystemModel : FileSystemModel
  {
    public Controller Controller
    {
      get;
      private set;
    }

    public bool DisplayFiles
    {
      get;
      set;
    }

    public ControllerFileSystemModel( Controller selectedController )
    {
      Controller = selectedController;

      // Hidden for simple-serial controllers, since AddRoots adds no roots for them.
      IsRefreshButtonVisible = !selectedController.IsSimpleSerial;
    }

    public override bool AddRoots( )
    {
      if ( Controller.IsSimpleSerial )
      {
        return true;
      }
      bool showSdRoot = false;
      IsBusy = true;
      string[] paths = Controller.Information.BaseSeries == BaseSeries.Pfc ? new string[] { "/" } : new string[] { @"A:\", @"S:\" };
      FileObject root = new ControllerFileObject( null, paths[ 0 ], this, Controller.Communication, true );
      FileObject sdRoot = paths.Length > 1 ? new ControllerFileObject( null, paths[ 1 ], this, Controller.Communication, true ) : null;

      // The directory check runs on the calling thread, so only the collection updates are
      // dispatched.
      showSdRoot = sdRoot != null && Controller.Communication.DirectoryExists( sdRoot.Path.Path );

      DoDispatched(
        ( ) =>
        {
          DirectoryRoots.Clear();
          DirectoryRoots.Add( root );
          if ( showSdRoot )
          {
            DirectoryRoots.Add( sdRoot );
          }
          // IsBusy stays true until the new roots have replaced the old ones.
          IsBusy = false;
        } );

      return true;
    }

    public static FileObject CreateRoot( string path )
    {
      return new ControllerFileObject( null, path, null, null, null );
    }

  }
}
