/*
 * Holds the shared state of the current round: which player must answer, which answers are still
 * accepted, and whether a reply is still owed. SocketManager's reader thread passes every received
 * line to ParseUpdateStatus, which loads these fields from a "belbevanQuestion" message. Callers
 * then test a recognized command with checkExpectedCommand, drop it with popExpectedCommand, and
 * report with notifyAnswer, which writes the result back over the socket. All state is reached
 * through the lazily created Instance.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace IxneTix {
    class GameStatus {

      public static String ANESTH_NAME = "anesthesiologist";
      public static String SURGEON_NAME = "surgeon";
      public static String NURSE_NAME = "nurse";
      public static String NO_CHARACHTER = "none";
      public static String INTERACTION_VOICE = "voice";
      public static String INTERACTION_GESTURE = "gesture";

      public CharacterState activeCharacter;
      public CharacterState anestState;
      public CharacterState surgeonState;
      public CharacterState nurseState; 


      private static GameStatus instance;
      /// <summary>
      /// Every character slot starts empty: skeletonId -1, not present, and Z at double.MaxValue.
      /// </summary>
      private GameStatus() {

        anestState.name = ANESTH_NAME;
        anestState.skeletonId = -1;
        anestState.isPresent = false;
        anestState.Z = double.MaxValue;

        surgeonState.name = SURGEON_NAME;
        surgeonState.skeletonId = -1;
        surgeonState.isPresent = false;
        surgeonState.Z = double.MaxValue;

        nurseState.name = NURSE_NAME;
        nurseState.skeletonId = -1;
        nurseState.isPresent = false;
        nurseState.Z = double.MaxValue;

        activeCharacter.name = NO_CHARACHTER;
        activeCharacter.skeletonId = -1;
        activeCharacter.isPresent = false;
        activeCharacter.Z = double.MaxValue;
      }

      public static GameStatus Instance {
        get {
          if(instance == null) {
            instance = new GameStatus();
          }
          return instance;
        }
      }

      public String expectedCharacterName = NO_CHARACHTER;

      public String talkingPlayer = NO_CHARACHTER;

      /// <summary>
      /// Starts as one empty string, so checkExpectedCommand("") is true before any question
      /// arrives.
      /// </summary>
      public String[] expectedCommand = new String[]{""};
      public String expectedCommandID = "";
      public String commandType = "";
      public bool waitingForAnswer = false;


      public void ParseUpdateStatus(String msg) {

        // Messages have the form "directive@json". A directive other than "belbevanQuestion" is
        // ignored, and that directive needs the JSON part after the '@'.
        String[] sp = msg.Split('@');
        String directive = sp[0];

        switch(directive) {
          case "belbevanQuestion":
            JObject obj = JObject.Parse(sp[1]);
            // The answer field is split on commas, so "yes,no" gives the accepted commands ["yes",
            // "no"].
            this.expectedCommand = ((String)obj.SelectToken("answer")).Split(',');
            expectedCharacterName = (String)obj.SelectToken("player");
            expectedCommandID = (String)obj.SelectToken("id");
            commandType = (String)obj.SelectToken("type");
            waitingForAnswer = true;
            break;
        }
      }


      public bool checkExpectedCommand(String command) {
        if (expectedCommand.Contains(command))
          return true;
        else
          return false;
      }


      /// <summary>
      /// Removes every copy of the command and keeps the other answers; an unknown command changes
      /// nothing.
      /// </summary>
      public void popExpectedCommand(String command) {
        if (expectedCommand.Contains(command))
          this.expectedCommand = expectedCommand.Where(val => val != command).ToArray();
      }

      public void notifyAnswer(bool recognized, String answer = "") {
        if(waitingForAnswer) {
          // The bool is concatenated as "True" or "False".
          SocketManager.Instance.WriteOnSocket("belbevanAnswer@{\"id\" : \"" + this.expectedCommandID +
          "\", \"correct\" : \"" + recognized +
          "\", \"answer\" : \"" + answer +
          "\"}");

          // Waiting stays true after a wrong answer or while answers remain. With ["yes","no"],
          // popping "yes" and notifying true leaves one answer, so it still waits; once both are
          // popped, a true notification ends it. The pop must come before the notify for this to
          // happen.
          waitingForAnswer = !(recognized && expectedCommand.Length == 0);
        }
      }

      public bool isCorrectSpeaker() {
        return (talkingPlayer == expectedCharacterName);
      }

      public bool isHandTrackingActive() {
        return commandType == INTERACTION_GESTURE;
      }

      public struct CharacterState {
        public int skeletonId;
        public String name;
        public bool isPresent;
        public double Z;
      }
    }
}
