using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MauiOrder
{
    // 이미지 자르기 결과 경로를 보내는 메시지
    public class CropResultMessage : ValueChangedMessage<string>
    {
        public CropResultMessage(string path) : base(path) { }
    }

    // 페이지 간 이미지 경로 전달용
    public static class CropNavigationData
    {
        public static string SourcePath { get; set; } = "";
        public static string TargetPath { get; set; } = "";
    }

    public class SangImageChangedMessage
    {
        public int Scode { get; }
        public string Fname { get; }
        public SangImageChangedMessage(int scode, string fname)
        {
            Scode = scode;
            Fname = fname;
        }
    }
}
