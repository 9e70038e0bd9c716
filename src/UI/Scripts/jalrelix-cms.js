/*
 * Best-bet target pickers named by PageBestBetSelector and UnifiedFileBestBetSelector: each puts a
 * text field into the editor's container and hands what the editor enters (a page reference such
 * as 42, or a file path such as /Global/report.pdf) to onChange; that text is what Parse receives.
 */
var Jalrelix = Jalrelix || {};
Jalrelix.Cms = Jalrelix.Cms || {};

(function (cms) {
    function picker(title, placeholder) {
        return function (container, value, onChange) {
            var input = document.createElement("input");
            input.type = "text";
            input.title = title;
            input.placeholder = placeholder;
            input.value = value || "";
            input.onchange = function () { onChange(input.value); };
            container.appendChild(input);
            return { getValue: function () { return input.value; } };
        };
    }

    cms.pagePicker = picker("Page", "Page reference, e.g. 42");
    cms.filePicker = picker("File", "File path, e.g. /Global/report.pdf");
})(Jalrelix.Cms);
