// Stand-in for the game client that Engine.StartGame runs with java: it logs its arguments,
// writes the loading-screen signal when -Dlauncher.signal names a file, and exits.
import java.nio.file.*;

public class Game {
    public static void main(String[] args) throws Exception {
        System.out.println("Game stand-in started: " + String.join(" ", args));
        String signal = System.getProperty("launcher.signal");
        if (signal != null) Files.write(Paths.get(signal), "loading".getBytes());
        Thread.sleep(Long.getLong("game.seconds", 2) * 1000);
        System.out.println("Game stand-in closed");
    }
}
