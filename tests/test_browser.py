# The site in headless Chromium, the way a person uses it: the login view, then a workflow carried
# out by pressing its buttons.
import time
import pytest
from conftest import query
from selenium import webdriver
from selenium.webdriver.chrome.service import Service
from selenium.webdriver.common.by import By


@pytest.fixture
def browser():
    options = webdriver.ChromeOptions()
    for flag in "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync".split():
        options.add_argument(flag)
    options.binary_location = "/usr/bin/chromium"
    options.set_capability("goog:loggingPrefs", {"browser": "ALL"})
    driver = webdriver.Chrome(service=Service("/usr/bin/chromedriver"), options=options)
    yield driver
    driver.quit()


def wait_for(driver, find, seconds=10):
    for _ in range(seconds * 10):
        found = find()
        if found:
            return found
        time.sleep(0.1)
    raise AssertionError("not shown: " + driver.current_url + " " + driver.page_source[-500:])


def press(driver, caption):
    wait_for(driver, lambda: [e for e in driver.find_elements(By.CSS_SELECTOR, "#_workflowActions input") if e.get_attribute("value") == caption])[0].click()


def test_sign_in_and_carry_out_a_claim(site, browser):
    browser.get(site + "view/catalogue.aspx?sid=100&name=News")
    browser.find_element(By.NAME, "nameLogin").send_keys("admin")
    browser.find_element(By.NAME, "password").send_keys("wrong")
    browser.find_element(By.CSS_SELECTOR, "#login input[type=submit]").click()
    assert wait_for(browser, lambda: browser.find_element(By.ID, "loginMessage").text) == "invalid password for admin"
    browser.find_element(By.NAME, "password").clear()
    browser.find_element(By.NAME, "password").send_keys("admin123")
    browser.find_element(By.CSS_SELECTOR, "#login input[type=submit]").click()
    assert "Office closed on Friday" in wait_for(browser, lambda: browser.find_elements(By.CSS_SELECTOR, "table.news"))[0].text

    browser.get(site + "view/workflow.aspx?sid=1&subject=Browser")
    wait_for(browser, lambda: browser.find_elements(By.ID, "priority"))[0].clear()
    browser.find_element(By.ID, "priority").send_keys("2")
    press(browser, "OK")
    wait_for(browser, lambda: browser.find_elements(By.ID, "dbf.messageX"))[0].send_keys("please approve")
    browser.find_element(By.ID, "2").click()
    press(browser, "OK")
    assert "claim submitted" in wait_for(browser, lambda: browser.find_elements(By.CLASS_NAME, "inform"))[0].text
    assert query("select priority, procXSource, responsor, participants, messageX from taskX where subject='Browser'") == [(2, "Done", "1,", "2,", "[<b>Approver</b>] please approve&nbsp;")]
    assert [entry["message"] for entry in browser.get_log("browser") if entry["level"] == "SEVERE"] == []
